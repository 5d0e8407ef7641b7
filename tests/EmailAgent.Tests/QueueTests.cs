/*
 * Runs queues end to end through Agent against the scripted SMTP and POP3 peers. Each test drops
 * message files into fresh queue folders and waits on the files or logs the agent produces. Only
 * after the Agent is disposed, with every queue stopped, does it assert on the logs, the folders
 * and the lines a peer received. A message's outcome is read from where it ends up: in Sent or
 * Failed as .eam-new, back in the queue as .eam-next, or in Incoming as .eam-rcv.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace EmailAgent.Tests
{
	public class QueueTests
	{
		/// <summary>
		/// Base64 of the UTF-8 bytes. SMTPPassword and POP3Password are configured in this form,
		/// and AUTH LOGIN lines are matched against it.
		/// </summary>
		static string Base64(string strText)
		{
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(strText));
		}

		[Fact]
		public void SendsQueuedMessageAndFilesItInSentOrDeletesIt()
		{
			using (SmtpPeer objPeer = new SmtpPeer())
			{
				string strKeep, strDelete;
				using (new Agent(
					Agent.Queue("Keep", out strKeep, "SMTPHost", "127.0.0.1", "SMTPPort", objPeer.Port.ToString()),
					Agent.Queue("Delete", out strDelete, "SMTPHost", "127.0.0.1", "SMTPPort", objPeer.Port.ToString(), "DoNotMove", "True")))
				{
					Agent.Drop(strKeep, "1", Agent.Message());
					Agent.Drop(strDelete, "2", Agent.Message(strTo: "carol@example.com"));
					Agent.Wait(() => Agent.Files(Path.Combine(strKeep, "Sent"), "*.eam-new").Length == 1, "the message in Sent");
					// With DoNotMove set, the sent file leaves no trace in any folder, so the
					// log's SUCCESS entry marks it done.
					Agent.Wait(() => Agent.Log(strDelete).Contains("SUCCESS"), "the second message");
				}
				Assert.True(objPeer.Received("MAIL FROM:<alice@example.com>"));
				Assert.True(objPeer.Received("RCPT TO:<bob@example.com>"));
				Assert.True(objPeer.Received("Hello Bob."));
				Assert.True(objPeer.Received("RCPT TO:<carol@example.com>"));
				Assert.Contains("From:<alice@example.com> To:<bob@example.com> SUCCESS: Sending to 127.0.0.1: 221 Bye", Agent.Log(strKeep));
				// GetFiles lists files only, so the Log folder inside the queue does not count
				// against emptiness.
				Assert.Empty(Agent.Files(strDelete, "*"));
				Assert.Empty(Agent.Files(Path.Combine(strDelete, "Sent"), "*"));
			}
		}

		[Fact]
		public void DefersOnTemporaryErrorsAndSilenceAndTriesTheNextHost()
		{
			using (SmtpPeer objPeer = new SmtpPeer())
			{
				// A prefix match: any RCPT TO for a busy@ address gets the temporary 451.
				objPeer.Replies["RCPT TO:<busy@"] = "451 4.3.0 Try again later";
				// FreePort's listener is already stopped, so connecting to strClosedPort is
				// refused.
				string strPort = objPeer.Port.ToString(), strClosedPort = OpenSsl.FreePort("127.0.0.1").ToString();
				// Takes connections into its backlog and never answers
				TcpListener objSilent = new TcpListener(IPAddress.Loopback, 0);
				objSilent.Start();
				string strBusy, strDown, strSecond, strSilent;
				using (new Agent(
					Agent.Queue("Busy", out strBusy, "SMTPHost", "127.0.0.1", "SMTPPort", strPort, "RepeatAfter", "30"),
					Agent.Queue("Down", out strDown, "SMTPHost", "127.0.0.1", "SMTPPort", strClosedPort),
					Agent.Queue("Second", out strSecond, "SMTPHost", "127.0.0.2, 127.0.0.1", "SMTPPort", strPort),
					Agent.Queue("Silent", out strSilent, "SMTPHost", "127.0.0.1", "SMTPPort", ((IPEndPoint)objSilent.LocalEndpoint).Port.ToString(), "Timeout", "1")))
				{
					Agent.Drop(strBusy, "1", Agent.Message(strTo: "busy@example.com"));
					Agent.Drop(strDown, "2", Agent.Message());
					Agent.Drop(strSecond, "3", Agent.Message(strTo: "second@example.com"));
					Agent.Drop(strSilent, "4", Agent.Message());
					// A deferred message stays in its queue folder, renamed to .eam-next.
					Agent.Wait(() => new[] { strBusy, strDown, strSilent }.All(p => Agent.Files(p, "*.eam-next").Length == 1), "deferred messages");
					Agent.Wait(() => Agent.Files(Path.Combine(strSecond, "Sent"), "*.eam-new").Length == 1, "the message through the second host");
				}
				// The .eam-next file's write time holds the next attempt. Set with RepeatAfter 30
				// just before this reading, it must fall between 29 and 30 minutes from now.
				DateTime dtNext = File.GetLastWriteTime(Agent.Files(strBusy, "*.eam-next")[0]);
				Assert.InRange(dtNext, DateTime.Now.AddMinutes(29), DateTime.Now.AddMinutes(30));
				Assert.Contains("451 4.3.0 Try again later", Agent.Log(strBusy));
				Assert.Contains("FAILURE: SMTP error connecting to 127.0.0.1 on Port " + strClosedPort, Agent.Log(strDown));
				Assert.True(objPeer.Received("RCPT TO:<second@example.com>"));
				Assert.Contains("FAILURE", Agent.Log(strSilent));
				objSilent.Stop();
			}
		}

		[Fact]
		public void FailsMalformedAndExpiredMessages()
		{
			string strQueue;
			// Nothing listens on the SMTP port, so only the format check and the CancelSending
			// limit of 1 can end these messages; RC is shorter than four characters.
			using (new Agent(Agent.Queue("Bad", out strQueue, "SMTPHost", "127.0.0.1", "SMTPPort", OpenSsl.FreePort("127.0.0.1").ToString(), "CancelSending", "1")))
			{
				Agent.Drop(strQueue, "short", "EHLO agent.example.com\nMAIL FROM:<alice@example.com>\nRC\nDATA\n");
				// Stamped two minutes back in its file name, so its deadline has already passed.
				Agent.Drop(strQueue, "old", Agent.Message(), DateTime.Now.AddMinutes(-2));
				// Both failures move the file into Failed as .eam-new and leave the queue folder
				// empty.
				Agent.Wait(() => Agent.Files(Path.Combine(strQueue, "Failed"), "*.eam-new").Length == 2, "failed messages");
			}
			string strLog = Agent.Log(strQueue);
			Assert.Contains("ERROR: Invalid message file format, line shorter than 4 characters.", strLog);
			Assert.Contains("ERROR: Delivery deadline exceeded.", strLog);
			Assert.Empty(Agent.Files(strQueue, "*"));
		}

		[Fact]
		public void AuthenticatesAndTakesThePerMessageOverrides()
		{
			using (SmtpPeer objPeer = new SmtpPeer())
			using (SmtpPeer objOther = new SmtpPeer())
			{
				string strQueue;
				using (new Agent(Agent.Queue("Auth", out strQueue, "SMTPHost", "127.0.0.1", "SMTPPort", objPeer.Port.ToString(),
					"SMTPUsername", "agent", "SMTPPassword", Base64("secret"))))
				{
					Agent.Drop(strQueue, "1", Agent.Message());
					// The header lines before EHLO send this one message to the other peer with
					// other credentials. That peer must then see the user and password
					// base64-encoded, as AUTH LOGIN sends them, while message 2 never reaches the
					// configured peer.
					Agent.Drop(strQueue, "2", Agent.Message(strTo: "dave@example.com", strHeader: "HOST 127.0.0.1\nUSER other\nPASS word\nPORT " + objOther.Port + "\n"));
					Agent.Wait(() => Agent.Files(Path.Combine(strQueue, "Sent"), "*.eam-new").Length == 2, "both messages in Sent");
				}
				Assert.True(objPeer.Received("AUTH LOGIN") && objPeer.Received(Base64("agent")) && objPeer.Received(Base64("secret")));
				Assert.True(objOther.Received(Base64("other")) && objOther.Received(Base64("word")));
				Assert.True(objOther.Received("RCPT TO:<dave@example.com>"));
				Assert.False(objPeer.Received("RCPT TO:<dave@example.com>"));
			}
		}

		[Fact]
		public void RefusedAuthOnPlainConnectionGoesOnWithMailFrom()
		{
			using (SmtpPeer objPeer = new SmtpPeer())
			{
				// Every AUTH command is refused with 535; the message must still be sent and reach
				// Sent.
				objPeer.Replies["AUTH"] = "535 5.7.8 Authentication credentials invalid";
				string strQueue;
				using (new Agent(Agent.Queue("Refused", out strQueue, "SMTPHost", "127.0.0.1", "SMTPPort", objPeer.Port.ToString(),
					"SMTPUsername", "agent", "SMTPPassword", Base64("bad"))))
				{
					Agent.Drop(strQueue, "1", Agent.Message());
					Agent.Wait(() => Agent.Files(Path.Combine(strQueue, "Sent"), "*.eam-new").Length == 1, "the message in Sent");
				}
				Assert.True(objPeer.Received("MAIL FROM:<alice@example.com>"));
			}
		}

		[Fact]
		public void LogsFailuresOnlyWhenLogAllIsFalseInTheFileOfEachLogType()
		{
			using (SmtpPeer objPeer = new SmtpPeer())
			{
				DateTime dt = DateTime.Now;
				// Week number as days since the first of January divided by 7, plus 1, truncated.
				// For example, 9 days in gives 9 / 7 + 1 = 2.29, so 2, written as 02 in the weekly
				// file name.
				int nWeek = (int)(((dt.ToOADate() - new DateTime(dt.Year, 1, 1).ToOADate()) / 7.0) + 1);
				// Expected log file name for each Log setting, built from the same clock reading;
				// Unlimited uses one fixed name.
				string[][] arrTypes = {
					new[] { "Hourly", string.Format("EmailAgent{0:yyyy-MM-dd-HH}.log", dt) },
					new[] { "Daily", string.Format("EmailAgent{0:yyyy-MM-dd}.log", dt) },
					new[] { "Weekly", string.Format("EmailAgent{0:yyyy-MM}-{1:d02}.log", dt, nWeek) },
					new[] { "Monthly", string.Format("EmailAgent{0:yyyy-MM}.log", dt) },
					new[] { "Unlimited", "EmailAgent.log" } };
				string[] arrPaths = new string[arrTypes.Length];
				using (new Agent(arrTypes.Select((t, i) => Agent.Queue(t[0], out arrPaths[i], "SMTPHost", "127.0.0.1", "SMTPPort", objPeer.Port.ToString(),
					"Log", t[0], "LogAll", "False")).ToArray()))
				{
					foreach (string strPath in arrPaths)
					{
						Agent.Drop(strPath, "good", Agent.Message());
						// An invalid message, so every queue logs at least one ERROR to wait on.
						Agent.Drop(strPath, "bad", "EHLO agent.example.com\nMAIL FROM:<alice@example.com>\nRC\nDATA\n");
					}
					Agent.Wait(() => arrPaths.All(p => Agent.Files(Path.Combine(p, "Sent"), "*").Length == 1 && Agent.Log(p).Contains("ERROR")), "the messages of each queue");
				}
				for (int i = 0; i < arrTypes.Length; i++)
				{
					// Exactly one log file, named as its Log type requires, and no SUCCESS entry
					// because LogAll is False.
					Assert.Equal(new[] { arrTypes[i][1] }, Agent.Files(Path.Combine(arrPaths[i], "Log"), "*").Select(Path.GetFileName));
					Assert.DoesNotContain("SUCCESS", Agent.Log(arrPaths[i]));
				}
			}
		}

		[Fact]
		public void PollsPop3MailboxIntoIncomingAndKeepsWhatItCouldNotSave()
		{
			using (Pop3Peer objPlain = new Pop3Peer())
			using (Pop3Peer objApop = new Pop3Peer())
			using (Pop3Peer objUnsaved = new Pop3Peer())
			using (Pop3Peer objCut = new Pop3Peer { HangUpOn = "RETR" })
			{
				objPlain.Messages.Add("Subject: hello\r\n\r\nJust a note.");
				// A greeting with a timestamp in angle brackets offers APOP. The login must then
				// send the hex MD5 of that timestamp followed by the password.
				objApop.Greeting = "+OK POP3 ready <1896.697170952@dbc.mtview.ca.us>";
				objApop.Messages.Add("Subject: Undelivered Mail\r\n\r\nDelivery to the following recipient failed:\r\n<bob@example.com>");
				objUnsaved.Messages.Add("Subject: kept\r\n\r\nStays on the server.");
				objCut.Messages.Add("Subject: cut\r\n\r\nNever ends.");
				string strPlain, strApop, strUnsaved, strCut;
				string strUnsavedQueue = Agent.Queue("Unsaved", out strUnsaved, "POP3", "True", "POP3Host", "127.0.0.1", "POP3Port", objUnsaved.Port.ToString(),
					"POP3Username", "carol", "POP3Password", Base64("pw"));
				// Its Log folder, and a file where its Incoming folder should be: the message can't be saved
				Directory.CreateDirectory(Path.Combine(strUnsaved, "Log"));
				// A plain file named Incoming, so the folder for downloaded messages cannot be
				// created and the download fails.
				File.WriteAllText(Path.Combine(strUnsaved, "Incoming"), "");
				using (new Agent(
					Agent.Queue("Plain", out strPlain, "POP3", "True", "POP3Host", "127.0.0.1", "POP3Port", objPlain.Port.ToString(),
						"POP3Username", "carol", "POP3Password", Base64("pw"), "LogPOP3", "True"),
					Agent.Queue("Apop", out strApop, "POP3", "True", "POP3Host", "127.0.0.1", "POP3Port", objApop.Port.ToString(),
						"POP3Username", "mrose", "POP3Password", Base64("tanstaaf"), "LogPOP3", "True"),
					strUnsavedQueue,
					Agent.Queue("Cut", out strCut, "POP3", "True", "POP3Host", "127.0.0.1", "POP3Port", objCut.Port.ToString(),
						"POP3Username", "carol", "POP3Password", Base64("pw"))))
				{
					// Cut never reaches QUIT, because its peer closes after the status line of
					// RETR. Its POP3 Error log entry marks it done.
					Agent.Wait(() => objPlain.Received("QUIT") && objApop.Received("QUIT") && objUnsaved.Received("QUIT") && Agent.Log(strCut).Contains("POP3 Error"), "the mailboxes polled");
				}
				// A message that could not be saved is left on the server.
				Assert.False(objUnsaved.Received("DELE 1"));
				Assert.Contains("Error downloading POP3 message", Agent.Log(strUnsaved));
				Assert.True(objPlain.Received("USER carol") && objPlain.Received("PASS pw") && objPlain.Received("DELE 1"));
				Assert.True(objApop.Received("APOP mrose c4c9334bac560ecc979e58001b3e22fb") && objApop.Received("DELE 1"));

				string strFile = Agent.Files(Path.Combine(strPlain, "Incoming"), "*.eam-rcv").Single();
				// The saved file is the message text plus a trailing CRLF, without the POP3
				// terminating dot.
				Assert.Equal("Subject: hello\r\n\r\nJust a note.\r\n", File.ReadAllText(strFile));
				Assert.Contains("SUCCESS: Received message #1 " + strPlain, Agent.Log(strPlain));
				Assert.Contains(Path.GetFileName(strFile), Agent.Log(strPlain));
				Assert.Single(Agent.Files(Path.Combine(strApop, "Incoming"), "*.eam-rcv"));
				Assert.Contains(".eam-rcv Original-Recipient=bob@example.com", Agent.Log(strApop));
			}
		}
	}
}
