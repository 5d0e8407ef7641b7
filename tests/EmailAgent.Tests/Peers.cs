using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Evneno.EmailAgent;

namespace EmailAgent.Tests
{
	// Writes EmailAgent.exe.config beside the program and starts its queues as the service does
	class Agent : IDisposable
	{
		/// <summary>
		/// Every Agent writes the same config file and then loads it, so the lock keeps concurrent
		/// tests from loading each other's queues.
		/// </summary>
		static readonly object s_objConfigLock = new object();
		readonly List<QueueManager> m_arrQueues = new List<QueueManager>();

		public Agent(params string[] arrQueues)
		{
			lock (s_objConfigLock)
			{
				File.WriteAllText(typeof(QueueManager).Assembly.Location + ".config",
					"<configuration><Queues>" + string.Concat(arrQueues) + "</Queues></configuration>");
				QueueManager.LoadConfigurations(m_arrQueues);
			}
		}

		// A queue of the configuration, in its own new folder
		public static string Queue(string strName, out string strPath, params string[] arrKeysAndValues)
		{
			strPath = Path.Combine(Path.GetTempPath(), "eaq-" + Guid.NewGuid().ToString("N"));
			StringBuilder sb = new StringBuilder("<" + strName + "><add key=\"QueuePath\" value=\"" + strPath + "\"/>");
			string[] arrAll = new[] { "Sessions", "1", "PollQueue", "1" }.Concat(arrKeysAndValues).ToArray();
			for (int i = 0; i < arrAll.Length; i += 2)
				sb.AppendFormat("<add key=\"{0}\" value=\"{1}\"/>", arrAll[i], arrAll[i + 1]);
			return sb.Append("</" + strName + ">").ToString();
		}

		// Drops a message file named as the program expects (yyyyMMdd-HHmmss...)
		public static void Drop(string strQueuePath, string strName, string strContent, DateTime? dtQueued = null)
		{
			string strFile = (dtQueued ?? DateTime.Now).ToString("yyyyMMdd-HHmmss-") + strName;
			// Written under .tmp and then renamed, so the file shows up under its .eam-n0 name
			// only once complete. Line endings are changed to CRLF.
			File.WriteAllText(Path.Combine(strQueuePath, strFile + ".tmp"), strContent.Replace("\n", "\r\n"));
			File.Move(Path.Combine(strQueuePath, strFile + ".tmp"), Path.Combine(strQueuePath, strFile + ".eam-n0"));
		}

		public static string Message(string strTo = "bob@example.com", string strHeader = "")
		{
			return strHeader + "EHLO agent.example.com\nMAIL FROM:<alice@example.com>\nRCPT TO:<" + strTo + ">\nDATA\nSubject: test\n\nHello Bob.\n.\nQUIT\n";
		}

		public static string[] Files(string strFolder, string strPattern)
		{
			// A missing folder counts as empty, so waits can poll before the agent creates it.
			return Directory.Exists(strFolder) ? Directory.GetFiles(strFolder, strPattern) : new string[0];
		}

		public static string Log(string strQueuePath)
		{
			return string.Concat(Files(Path.Combine(strQueuePath, "Log"), "*.log").Select(File.ReadAllText));
		}

		public static void Wait(Func<bool> fnDone, string strWhat)
		{
			Stopwatch sw = Stopwatch.StartNew();
			while (!fnDone())
			{
				// Polls every 100 ms and gives up with a TimeoutException after 30 seconds.
				if (sw.Elapsed.TotalSeconds > 30)
					throw new TimeoutException("Timed out waiting for " + strWhat);
				Thread.Sleep(100);
			}
		}

		public void Dispose()
		{
			foreach (QueueManager objMgr in m_arrQueues)
				objMgr.Stop();
			foreach (QueueManager objMgr in m_arrQueues)
				Wait(objMgr.IsStopped, "the queue to stop");
		}
	}

	// openssl s_server on a loopback address: its stdin and stdout carry the plain text of the connection
	static class OpenSsl
	{
		/// <summary>
		/// Lazy, so the certificates are made once per process, on the first use of any certificate
		/// path or of Server.
		/// </summary>
		static readonly Lazy<string> s_strFolder = new Lazy<string>(MakeCertificates);

		public static string Certificate { get { return Path.Combine(s_strFolder.Value, "cert.pem"); } }
		public static string ExpiredCertificate { get { return Path.Combine(s_strFolder.Value, "old.pem"); } }
		public static string UntrustedCertificate { get { return Path.Combine(s_strFolder.Value, "self.pem"); } }

		// cert.pem names the loopback addresses that the tests' TLS peers use, and chains to a test CA
		static string MakeCertificates()
		{
			string strFolder = Path.Combine(Path.GetTempPath(), "eacert-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(strFolder);
			File.WriteAllText(Path.Combine(strFolder, "ca.cnf"), "[ca]\ndefault_ca=d\n[d]\ndatabase=index.txt\nserial=serial\nnew_certs_dir=.\ndefault_md=sha256\npolicy=p\n[p]\ncommonName=supplied\n");
			File.WriteAllText(Path.Combine(strFolder, "index.txt"), "");
			Run(strFolder, "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=EmailAgentTestCA -keyout ca.key -out ca.pem");
			Run(strFolder, "req -x509 -CA ca.pem -CAkey ca.key -newkey rsa:2048 -nodes -days 2 -subj /CN=localhost -keyout key.pem -out cert.pem " +
				"-addext subjectAltName=DNS:localhost,IP:127.0.0.1,IP:127.0.0.45,IP:127.0.0.99");
			// self.pem reuses key.pem but signs itself, so it has no chain to the CA.
			Run(strFolder, "req -x509 -key key.pem -days 2 -subj /CN=localhost -out self.pem");
			Run(strFolder, "req -new -key key.pem -subj /CN=localhost -out old.csr");
			// old.pem comes from the ca command with a validity period wholly in the past. ca.cnf
			// and the empty index.txt supply the database that the command needs.
			Run(strFolder, "ca -batch -config ca.cnf -selfsign -create_serial -keyfile key.pem -in old.csr -startdate 20000101000000Z -enddate 20010101000000Z -out old.pem");

			// Mono keeps the user's trust store under XDG_CONFIG_HOME: this folder's, for this process alone
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", strFolder);
			// The CA goes into the current user's Root store, so chains ending in it verify.
			X509Store objStore = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
			objStore.Open(OpenFlags.ReadWrite);
			objStore.Add(new X509Certificate2(Path.Combine(strFolder, "ca.pem")));
			objStore.Close();
			return strFolder;
		}

		static void Run(string strFolder, string strArgs)
		{
			ProcessStartInfo psi = new ProcessStartInfo("openssl", strArgs) { WorkingDirectory = strFolder, UseShellExecute = false, RedirectStandardError = true };
			using (Process p = Process.Start(psi))
			{
				// Standard error is read to the end before waiting, so a full pipe cannot stall
				// openssl before it exits.
				string strError = p.StandardError.ReadToEnd();
				p.WaitForExit();
				if (p.ExitCode != 0)
					throw new Exception("openssl " + strArgs + ": " + strError);
			}
		}

		public static Process Server(string strAddress, int nPort, string strOptions, string strCertificate = null)
		{
			// -naccept 1 makes s_server exit after one connection, and -quiet turns off its
			// session and certificate printing. strOptions is appended as given.
			ProcessStartInfo psi = new ProcessStartInfo("openssl", string.Format("s_server -quiet -naccept 1 -accept {0}:{1} -cert {2} -key {3} {4}",
				strAddress, nPort, strCertificate ?? Certificate, Path.Combine(s_strFolder.Value, "key.pem"), strOptions))
			{ UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
			Process p = Process.Start(psi);
			// Error output is drained by an empty handler so its pipe does not fill.
			p.ErrorDataReceived += delegate { };
			p.BeginErrorReadLine();
			// Returns once the port is listening or openssl has exited; callers get the process
			// either way.
			Agent.Wait(() => IsListening(strAddress, nPort) || p.HasExited, "openssl s_server");
			return p;
		}

		// A port that nothing listens on
		public static int FreePort(string strAddress)
		{
			// Port 0 lets the system pick. The listener is closed again, so nothing holds the port
			// once it is returned.
			TcpListener l = new TcpListener(IPAddress.Parse(strAddress), 0);
			l.Start();
			int nPort = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return nPort;
		}

		// A socket in the LISTEN state on the address and port (in /proc/net/tcp the address's bytes are reversed)
		static bool IsListening(string strAddress, int nPort)
		{
			string strLocal = string.Concat(IPAddress.Parse(strAddress).GetAddressBytes().Reverse().Select(b => b.ToString("X2"))) + ":" + nPort.ToString("X4");
			return File.ReadAllLines("/proc/net/tcp").Skip(1).Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
				.Any(f => f[3] == "0A" && f[1] == strLocal);
		}
	}

	// A line-based server peer: plain on its own listener, or behind openssl s_server
	abstract class Peer : IDisposable
	{
		/// <summary>
		/// Every line received on any connection. It is locked because each connection runs on its
		/// own thread.
		/// </summary>
		public readonly List<string> Lines = new List<string>();
		/// <summary>
		/// Maps a command prefix to its reply. When several prefixes match, whichever the
		/// dictionary enumerates first wins.
		/// </summary>
		public readonly Dictionary<string, string> Replies = new Dictionary<string, string>();
		public readonly int Port;
		readonly TcpListener m_objListener;
		readonly List<Process> m_arrServers = new List<Process>();

		// One connection: where its lines come in and its replies go out
		protected class Connection
		{
			/// <summary>
			/// Mutable because STARTTLS swaps both streams mid-session. On a plain connection both
			/// are the socket's one stream, and m_objClient stays null when s_server carries the
			/// connection from the start.
			/// </summary>
			public Stream m_objIn, m_objOut;
			public TcpClient m_objClient;
		}

		protected Peer(string strAddress, int nPort, string strTlsOptions)
		{
			if (strTlsOptions != null)
			{
				// TLS from the start: s_server owns the port, so nPort must be nonzero, and the
				// server's pipes become the one connection served.
				Port = nPort;
				Process objServer = OpenSsl.Server(strAddress, nPort, strTlsOptions);
				m_arrServers.Add(objServer);
				Serve(new Connection { m_objIn = objServer.StandardOutput.BaseStream, m_objOut = objServer.StandardInput.BaseStream });
				return;
			}
			m_objListener = new TcpListener(IPAddress.Parse(strAddress), nPort);
			m_objListener.Start();
			Port = ((IPEndPoint)m_objListener.LocalEndpoint).Port;
			new Thread(Accept) { IsBackground = true }.Start();
		}

		void Accept()
		{
			try
			{
				while (true)
				{
					// Each client gets its own session thread. The SocketException raised when
					// Dispose stops the listener ends this loop.
					TcpClient objClient = m_objListener.AcceptTcpClient();
					Serve(new Connection { m_objIn = objClient.GetStream(), m_objOut = objClient.GetStream(), m_objClient = objClient });
				}
			}
			catch (SocketException) { }
		}

		void Serve(Connection c)
		{
			new Thread(() =>
			{
				try
				{
					Session(c);
				}
				catch (IOException) { }
				catch (ObjectDisposedException) { }
			}) { IsBackground = true }.Start();
		}

		protected abstract void Session(Connection c);

		// The reply that a test set for a command, by its start
		protected string Reply(string strLine, string strDefault)
		{
			foreach (KeyValuePair<string, string> kv in Replies)
				if (strLine.StartsWith(kv.Key))
					return kv.Value;
			return strDefault;
		}

		protected static void Send(Connection c, string strReply)
		{
			byte[] b = Encoding.ASCII.GetBytes(strReply + "\r\n");
			c.m_objOut.Write(b, 0, b.Length);
			c.m_objOut.Flush();
		}

		/// <summary>
		/// Reads one byte at a time so that nothing past the newline is buffered; once STARTTLS
		/// swaps the streams, bytes buffered here would be lost. CR is dropped, and end of stream
		/// returns null without recording a partial line.
		/// </summary>
		protected string ReadLine(Connection c)
		{
			StringBuilder sb = new StringBuilder();
			int n;
			while ((n = c.m_objIn.ReadByte()) != '\n')
			{
				if (n < 0)
					return null;
				if (n != '\r')
					sb.Append((char)n);
			}
			lock (Lines)
				Lines.Add(sb.ToString());
			return sb.ToString();
		}

		// Hands the rest of the connection to openssl s_server (STARTTLS)
		protected void StartTls(Connection c, string strOptions)
		{
			// Starts a fresh s_server on a free loopback port and pumps the client's socket both
			// ways to it. From then on the session reads and writes plain text through that
			// server's stdout and stdin.
			int nPort = OpenSsl.FreePort("127.0.0.1");
			Process objServer = OpenSsl.Server("127.0.0.1", nPort, strOptions);
			lock (m_arrServers)
				m_arrServers.Add(objServer);
			NetworkStream objTls = new TcpClient("127.0.0.1", nPort).GetStream(), objPlain = c.m_objClient.GetStream();
			new Thread(() => Pump(objPlain, objTls)) { IsBackground = true }.Start();
			new Thread(() => Pump(objTls, objPlain)) { IsBackground = true }.Start();
			c.m_objIn = objServer.StandardOutput.BaseStream;
			c.m_objOut = objServer.StandardInput.BaseStream;
		}

		static void Pump(Stream objFrom, Stream objTo)
		{
			try
			{
				objFrom.CopyTo(objTo);
			}
			catch (Exception) { }
		}

		public bool Received(string strLine)
		{
			lock (Lines)
				return Lines.Contains(strLine);
		}

		public void Dispose()
		{
			if (m_objListener != null)
				m_objListener.Stop();
			lock (m_arrServers)
				foreach (Process objServer in m_arrServers)
					if (!objServer.HasExited)
						objServer.Kill();
		}
	}

	class SmtpPeer : Peer
	{
		public string StartTlsOptions;

		public SmtpPeer(string strAddress = "127.0.0.1", int nPort = 0, string strTlsOptions = null) : base(strAddress, nPort, strTlsOptions)
		{
		}

		protected override void Session(Connection c)
		{
			Send(c, "220 peer.example.com ready");
			string strLine;
			int nAuthStep = 0;
			// A reply set by the test takes precedence over every built-in answer, including DATA
			// and STARTTLS. QUIT gets 221, but the loop keeps reading until the client closes.
			while ((strLine = ReadLine(c)) != null)
			{
				string strReply = Reply(strLine, null);
				if (strReply != null)
					Send(c, strReply);
				else if (strLine.StartsWith("EHLO"))
					Send(c, "250-peer.example.com\r\n250-AUTH LOGIN\r\n250 STARTTLS");
				else if (strLine == "AUTH LOGIN")
				{
					// AUTH LOGIN takes two more lines. The username gets the second 334 prompt
					// (step 2 to 1), the password gets 235 (step 1 to 0), and later lines are
					// handled normally again.
					nAuthStep = 2;
					Send(c, "334 VXNlcm5hbWU6");
				}
				else if (nAuthStep > 0)
					Send(c, --nAuthStep == 1 ? "334 UGFzc3dvcmQ6" : "235 Authenticated");
				else if (strLine == "STARTTLS")
				{
					Send(c, "220 Go ahead");
					StartTls(c, StartTlsOptions);
				}
				else if (strLine == "DATA")
				{
					// Message lines up to the lone dot get no reply until the final 250 Queued,
					// but ReadLine still records them.
					Send(c, "354 End data with <CR><LF>.<CR><LF>");
					while ((strLine = ReadLine(c)) != null && strLine != ".") ;
					Send(c, "250 Queued");
				}
				else
					Send(c, strLine == "QUIT" ? "221 Bye" : "250 OK");
			}
		}
	}

	class Pop3Peer : Peer
	{
		/// <summary>
		/// Message number n is Messages[n - 1]; null marks a deleted message.
		/// </summary>
		public readonly List<string> Messages = new List<string>();
		public string Greeting = "+OK POP3 ready";
		public string HangUpOn;	// a command after whose first reply line the peer closes the connection

		public Pop3Peer(string strAddress = "127.0.0.1", int nPort = 0, string strTlsOptions = null) : base(strAddress, nPort, strTlsOptions)
		{
		}

		protected override void Session(Connection c)
		{
			Send(c, Greeting);
			string strLine;
			while ((strLine = ReadLine(c)) != null)
			{
				string[] arrWords = strLine.Split(' ');
				// Answers +OK and closes the socket, so a RETR gets its status line but no
				// message. This needs the plain mode, where m_objClient is set.
				if (arrWords[0] == HangUpOn)
				{
					Send(c, "+OK");
					c.m_objClient.Close();
					return;
				}
				if (arrWords[0] == "LIST")
				{
					Send(c, "+OK");
					for (int i = 0; i < Messages.Count; i++)
						if (Messages[i] != null)
							Send(c, (i + 1) + " " + Messages[i].Length);
					Send(c, ".");
				}
				else if (arrWords[0] == "RETR")
					Send(c, "+OK\r\n" + Messages[int.Parse(arrWords[1]) - 1] + "\r\n.");
				else
				{
					// DELE nulls the entry. Every other command, USER, PASS, APOP and QUIT among
					// them, is accepted with +OK.
					if (arrWords[0] == "DELE")
						Messages[int.Parse(arrWords[1]) - 1] = null;
					Send(c, "+OK");
				}
			}
		}
	}
}
