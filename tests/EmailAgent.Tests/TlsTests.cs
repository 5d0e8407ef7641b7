/*
 * Tests the TLS client in TlsManager against local OpenSSL servers, raw sockets and fake SMTP and
 * POP3 peers. Some tests drive the handshake directly on a socket, while others run an Agent over
 * queue folders and check the peers' transcripts, the Sent, Incoming or deferred files, and the
 * log. Each TlsManager is given a socket, host and version before DoHandshake is called.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Evneno.Email;
using Xunit;

namespace EmailAgent.Tests
{
	public class TlsTests
	{
		// One suite of each family: RSA or ECDHE key exchange, CBC with SHA or SHA-256 MAC, or GCM
		[Theory]
		[InlineData("-tls1 -cipher AES128-SHA:@SECLEVEL=0", 0x0301, 0x002F)]
		[InlineData("-tls1_2 -cipher AES128-SHA", 0x0303, 0x002F)]
		[InlineData("-tls1_2 -cipher AES256-SHA256", 0x0303, 0x003D)]
		[InlineData("-tls1_2 -cipher ECDHE-RSA-AES128-SHA256", 0x0303, 0xC027)]
		[InlineData("-tls1_2 -cipher AES128-GCM-SHA256", 0x0303, 0x009C)]
		[InlineData("-tls1_2 -cipher ECDHE-RSA-AES128-GCM-SHA256", 0x0303, 0xC02F)]
		public void HandshakesAndExchangesFullSizeRecords(string strOptions, int nVersion, int nSuite)
		{
			// The free port is fetched first so the server and client below agree on it.
			int nPort = OpenSsl.FreePort("127.0.0.1");
			using (Process objServer = OpenSsl.Server("127.0.0.1", nPort, "-rev " + strOptions))
			using (TcpClient objClient = new TcpClient("127.0.0.1", nPort))
			{
				TlsManager objTls = new TlsManager();
				objTls.SetSocket(objClient.Client);
				objTls.m_strHost = "127.0.0.1";
				// The version must be set before DoHandshake, because the suite asserted next
				// depends on what was offered.
				objTls.SetTlsVersion((ushort)nVersion);
				Assert.True(objTls.DoHandshake(), objTls.m_bstrError);
				Assert.Equal(nSuite, (int)objTls.m_nCipherSuite);

				// s_server -rev answers each line reversed: this one comes back as a 550 reply in one record of nearly 2^14 bytes
				byte[] b = Encoding.ASCII.GetBytes(new string('x', 16370) + " 055\r\n");
				// The test expects SocketSend with true to fail on the 550 reply and to leave that
				// reply in m_bstrError.
				Assert.False(objTls.SocketSend(b, 0, b.Length, true));
				Assert.StartsWith("550 xxxx", objTls.m_bstrError);
			}
		}

		[Fact]
		public void SendsThroughStartTlsAndImplicitTls()
		{
			using (SmtpPeer objStartTls12 = new SmtpPeer { StartTlsOptions = "-tls1_2" })
			using (SmtpPeer objStartTls10 = new SmtpPeer { StartTlsOptions = "-tls1 -cipher AES256-SHA:@SECLEVEL=0" })
			using (SmtpPeer objImplicit = new SmtpPeer("127.0.0.45", 465, "-tls1_2"))
			{
				string strTls12, strTls10, strImplicit;
				using (new Agent(
					Agent.Queue("StartTls12", out strTls12, "SMTPHost", "127.0.0.1", "SMTPPort", objStartTls12.Port.ToString(), "TLS", "2"),
					Agent.Queue("StartTls10", out strTls10, "SMTPHost", "127.0.0.1", "SMTPPort", objStartTls10.Port.ToString(), "TLS", "1"),
					Agent.Queue("Implicit", out strImplicit, "SMTPHost", "127.0.0.45", "SMTPPort", "465", "TLS", "2")))
				{
					foreach (string strPath in new[] { strTls12, strTls10, strImplicit })
						Agent.Drop(strPath, "1", Agent.Message());
					// Each queue counts as done once exactly one .eam-new file sits in its Sent
					// folder.
					Agent.Wait(() => new[] { strTls12, strTls10, strImplicit }.All(p => Agent.Files(Path.Combine(p, "Sent"), "*.eam-new").Length == 1), "the messages in Sent");
				}
				foreach (SmtpPeer objPeer in new[] { objStartTls12, objStartTls10, objImplicit })
				{
					Assert.True(objPeer.Received("RCPT TO:<bob@example.com>"));
					Assert.True(objPeer.Received("Hello Bob."));
				}
				// Two EHLO lines are expected because SMTP requires a fresh EHLO after STARTTLS
				// upgrades the connection.
				Assert.Equal(2, objStartTls12.Lines.Count(l => l == "EHLO agent.example.com"));
			}
		}

		[Fact]
		public void ServerAlertAndBadCertificatesEndInTheLog()
		{
			// This server accepts only one suite, and the test expects it to answer the client's
			// offer with a handshake_failure alert.
			using (Process objRefusing = OpenSsl.Server("127.0.0.46", 465, "-tls1_2 -cipher ECDHE-RSA-AES256-GCM-SHA384"))
			using (Process objExpired = OpenSsl.Server("127.0.0.47", 465, "-tls1_2", OpenSsl.ExpiredCertificate))
			using (Process objUntrusted = OpenSsl.Server("127.0.0.48", 465, "-tls1_2", OpenSsl.UntrustedCertificate))
			using (Process objOtherHost = OpenSsl.Server("127.0.0.49", 465, "-tls1_2"))
			{
				string[] arrHosts = { "127.0.0.46", "127.0.0.47", "127.0.0.48", "127.0.0.49" };
				string[] arrPaths = new string[arrHosts.Length];
				// ToArray runs every Select before the Agent starts, so each out argument has
				// filled its arrPaths slot by then.
				using (new Agent(arrHosts.Select((h, i) => Agent.Queue("Q" + i, out arrPaths[i], "SMTPHost", h, "SMTPPort", "465", "TLS", "2")).ToArray()))
				{
					foreach (string strPath in arrPaths)
						Agent.Drop(strPath, "1", Agent.Message());
					// An .eam-next file means delivery failed and the message was deferred.
					Agent.Wait(() => arrPaths.All(p => Agent.Files(p, "*.eam-next").Length == 1), "deferred messages");
				}
				Assert.Contains("FAILURE: Fatal alert received from the server: handshake_failure.", Agent.Log(arrPaths[0]));
				Assert.Contains("FAILURE: The server certificate has expired.", Agent.Log(arrPaths[1]));
				Assert.Contains("FAILURE: The server certificate is not trusted.", Agent.Log(arrPaths[2]));
				Assert.Contains("FAILURE: The server certificate does not name 127.0.0.49.", Agent.Log(arrPaths[3]));
			}
		}

		[Fact]
		public void OffersNoRc4AndFailsWhenTheServerHangsUpInsideARecord()
		{
			// Port 0 lets the system pick a free port, which is then read back from LocalEndpoint.
			TcpListener objListener = new TcpListener(IPAddress.Loopback, 0);
			objListener.Start();
			using (TcpClient objClient = new TcpClient("127.0.0.1", ((IPEndPoint)objListener.LocalEndpoint).Port))
			using (TcpClient objServer = objListener.AcceptTcpClient())
			{
				TlsManager objTls = new TlsManager();
				objTls.SetSocket(objClient.Client);
				objTls.m_strHost = "127.0.0.1";
				objTls.SetTlsVersion(TlsManager.TLS_VERSION_1_0);
				// The handshake blocks on the socket, so it runs on another task while this thread
				// plays the server.
				Task<bool> objHandshake = Task.Run(() => objTls.DoHandshake());

				// ClientHello: record and handshake headers, version, random, empty session ID, then the suites
				byte[] b = new byte[1024];
				objServer.GetStream().Read(b, 0, b.Length);
				// The offset is 5 record header bytes, then 4 handshake header bytes, 2 version
				// bytes and 32 random bytes. That puts the empty session ID length byte at 43, the
				// suite list length at 44-45 and the two-byte suites from 46 on. 0x0004 is the
				// standard RSA RC4-128 MD5 suite.
				for (int i = 0; i < (b[44] << 8 | b[45]); i += 2)
					Assert.NotEqual(0x0004, b[46 + i] << 8 | b[47 + i]);

				// The start of a ServerHello record of 80 bytes, then the connection closes
				objServer.GetStream().Write(new byte[] { 22, 3, 1, 0, 80, 2, 0 }, 0, 7);
				objServer.Close();
				// Waiting at most 10 seconds keeps a hung handshake from blocking the test run.
				Assert.True(objHandshake.Wait(10000), "the handshake ends");
				Assert.False(objHandshake.Result);
				Assert.Equal("The server closed the connection inside a record.", objTls.m_bstrError);
			}
			objListener.Stop();
		}

		[Fact]
		public void Pop3OverTlsRetrievesMessageLargerThanOneRecordFromTheNamedHostOnly()
		{
			using (Pop3Peer objPeer = new Pop3Peer("127.0.0.99", 995, "-tls1_2"))
			using (Pop3Peer objOtherHost = new Pop3Peer("127.0.0.98", 995, "-tls1_2"))
			{
				// 400 lines of 70 characters plus CRLF come to about 28800 bytes, which cannot fit
				// in a single 16384-byte record.
				string strMessage = "Subject: large\r\n\r\n" + string.Join("\r\n", Enumerable.Repeat(new string('y', 70), 400));
				objPeer.Messages.Add(strMessage);
				string strQueue, strOther;
				using (new Agent(Agent.Queue("Secure", out strQueue, "POP3", "True", "POP3Host", "127.0.0.99", "POP3Port", "99512",
					"POP3Username", "carol", "POP3Password", Convert.ToBase64String(Encoding.UTF8.GetBytes("pw"))),
					Agent.Queue("Other", out strOther, "POP3", "True", "POP3Host", "127.0.0.98", "POP3Port", "995",
					"POP3Username", "carol", "POP3Password", Convert.ToBase64String(Encoding.UTF8.GetBytes("pw")))))
				{
					// The wait also needs the other queue's log to be non-empty, so its
					// certificate failure has been written before the asserts.
					Agent.Wait(() => Agent.Files(Path.Combine(strQueue, "Incoming"), "*.eam-rcv").Length == 1 && Agent.Log(strOther).Length > 0, "the message in Incoming");
				}
				Assert.Contains("POP3 Error with host 127.0.0.98: The server certificate does not name 127.0.0.98.", Agent.Log(strOther));
				// The other host's certificate is rejected before any login, so its peer never
				// sees USER.
				Assert.False(objOtherHost.Received("USER carol"));
				// The stored file is the message with one CRLF added at the end.
				Assert.Equal(strMessage + "\r\n", File.ReadAllText(Agent.Files(Path.Combine(strQueue, "Incoming"), "*.eam-rcv")[0]));
				Assert.True(objPeer.Received("USER carol") && objPeer.Received("DELE 1"));
			}
		}
	}
}
