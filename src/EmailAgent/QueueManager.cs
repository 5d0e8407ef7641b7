/*
 * Runs one named mail queue that lives in a folder. A poll thread scans the folder for message
 * files and queues their names. A pool of worker threads claims each file by renaming it and
 * replays its stored SMTP dialogue, either to a relay or directly to MX hosts. Each file is then
 * moved to Sent or Failed, or rescheduled, while a POP3 thread downloads incoming mail into the
 * Incoming folder. Settings come from the assembly's .config file: each child of the Queues node
 * creates or updates one QueueManager, and new managers start only after all their keys are
 * applied. Workers and status readers share a per-slot status byte array, Stop sets a flag and
 * wakes the sleeping threads, and a waiter thread joins them all so IsStopped can tell when they
 * have ended.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;


namespace Evneno.EmailAgent
{
	/// <summary>
	/// Each instance owns one queue folder and its own threads. Start must follow configuration,
	/// because paths, hosts and thread counts are read from the fields that SetConfigProperty
	/// fills.
	/// </summary>
	class QueueManager
	{
		#region Debug Flags
		/// <summary>
		/// TraceWrite tests these bits against m_nDebugFlags. A message is traced only when its
		/// flag bit is set in the configured hexadecimal DebugFlags value.
		/// </summary>
		const ushort DEBUG_FLAG_MSG_THREAD = 1;
		const ushort DEBUG_FLAG_POLL_THREAD = 2;
		const ushort DEBUG_FLAG_POLL_ADD_THREAD = 4;
		const ushort DEBUG_FLAG_POP3_THREAD = 8;
		const ushort DEBUG_FLAG_WAITER_THREAD = 0x10;
		const ushort DEBUG_FLAG_EVENT_LOG = 0x20;
		const ushort DEBUG_FLAG_EVENT_LOG_ERROR = 0x40;
		const ushort DEBUG_FLAG_RENAME = 0x80;
		const ushort DEBUG_FLAG_ACQUIRE = 0x100;
		const ushort DEBUG_FLAG_POP3CONNECT = 0x200;
		const ushort DEBUG_FLAG_POP3RETRIEVE = 0x400;
		const ushort DEBUG_FLAG_INTERNAL_LOG = 0x800;
		const ushort DEBUG_FLAG_BUFFEROVERFLOW = 0x1000;
		const ushort DEBUG_FLAG_TLS = 0x2000;
		#endregion

		#region Thread status constants
		/// <summary>
		/// Upper bound for worker sessions and the size of the per-slot status array.
		/// ValidateAddress also uses it as the maximum accepted address length.
		/// </summary>
		const int MAX_THREADS = 256;
		/// <summary>
		/// Layout of a status byte: the low nibble holds one state (DISABLED, IDLE or ACTIVE) and
		/// the high nibble collects the outcome bits below. SetStatus ANDs with this mask to clear
		/// the state bits while keeping the outcome bits.
		/// </summary>
		const byte STATUS_THREAD_MASK = 0xF0; // only 4 bits reserved for thread status
		const byte STATUS_THREAD_DISABLED = 0x01;
		const byte STATUS_THREAD_IDLE = 0x02;
		const byte STATUS_THREAD_ACTIVE = 0x04;

		/// <summary>
		/// Outcome bits in the high nibble. LogMessage sets FAILED for QM_FAILURE and ERROR for
		/// QM_ERROR, and a worker sets COMPLETE after a successful send that leaves the queue
		/// empty. GetThreadStatus clears them after reporting.
		/// </summary>
		const byte STATUS_THREAD_FAILED = 0x80; // critical failure that prevents transmission from starting
		const byte STATUS_THREAD_ERROR = 0x40;
		const byte STATUS_THREAD_COMPLETE = 0x20;
		#endregion

		
		#region Rendomization constants
		/// <summary>
		/// Key bytes that DecodePassword XORs over base64-decoded passwords, restarting from the
		/// first byte after every 32 bytes.
		/// </summary>
		static byte[] rnd = new byte[32];
		#endregion

		#region QueueManagerContext class which will be also used in logging
		/// <summary>
		/// Per-message state of one worker: the SMTP connection (plain TCP, with an optional TLS
		/// layer on top) plus the envelope and reply details that LogMessage writes into each log
		/// line.
		/// </summary>
		class QueueManagerContext
		{
			/// <summary>
			/// Non-null once TLS has been negotiated. SocketSend then routes all traffic through it
			/// instead of the raw socket.
			/// </summary>
			internal Evneno.Email.TlsManager m_tls;
			internal TcpClient m_tcp;
			/// <summary>
			/// Last chunk of server reply text with its line breaks flattened; it appears in
			/// success log lines.
			/// </summary>
			internal string m_lastsmtpreply;
			internal string m_filename;
			internal string m_from;
			internal string m_to;
			internal string m_host;
			/// <summary>
			/// Worker slot index. LogMessage uses it to flag the slot in the status array.
			/// </summary>
			internal int  m_id;

			internal QueueManagerContext()
			{
				m_tls	= null;
				m_tcp	= null;
				m_lastsmtpreply = null;
				m_filename = null;
				m_from = m_to = null;
				m_host = null;
			}

			/// <summary>
			/// Does nothing before a TcpClient is assigned. ConnectSmtp calls it before creating a
			/// fresh client, and SendMessage calls it in its finally block.
			/// </summary>
			internal void Close()
			{
				if (m_tcp != null)
				{
                    if (Sock != null)
					    Sock.Close();

					m_tcp.Close();
				}
			}

			/// <summary>
			/// Underlying socket of m_tcp, so m_tcp must already be assigned.
			/// </summary>
			internal Socket Sock
			{
				get
				{
					return m_tcp.Client;
				}
			}

			/// <summary>
			/// Inspects each envelope line of a queue file. Text after the 10-character MAIL FROM:
			/// prefix becomes m_from. The first RCPT TO: is kept whole; each later one replaces
			/// m_to with "&lt;**@" plus everything after that line's '@'. A multi-recipient message
			/// therefore logs only the last recipient's domain part.
			/// </summary>
			internal void SetFromAndTo(string strLine)
			{
				if (strLine == null || strLine.Length == 0)
					return;
	
				if (strLine.Length > 10 && string.Compare(strLine.Substring(0, 10), "MAIL FROM:") == 0)
					m_from = strLine.Substring(10, strLine.Length - 10);
	
				if (strLine.Length > 8 && string.Compare(strLine.Substring(0, 8), "RCPT TO:") == 0)
				{
					if (m_to == null)
						m_to = strLine.Substring(8, strLine.Length - 8);
					else
						m_to = "<**@" + strLine.Substring(strLine.IndexOf('@') + 1);
				}
			}
		}
		#endregion

		#region POP3 class
		/// <summary>
		/// Minimal POP3 client built on TcpClient. Connect authenticates; List, Retrieve and Delete
		/// each send one command and require a status line starting with +OK; Disconnect sends
		/// QUIT. Any other status throws QueueException with QM_RECEIVED and the server's line.
		/// </summary>
		public class Pop3 : TcpClient
		{
			/// <summary>
			/// One mailbox entry. List fills number and bytes, Retrieve returns a new instance
			/// carrying the full text, and Download stores a failure reason in error.
			/// </summary>
			public class Pop3Message
			{
				public long		number; // in the queue
				public long		bytes;
				public bool		retrieved;
				public string 	message;
				public string 	error;

				/// <summary>
				/// Returns 0 for an accepted address, otherwise a code for the first rule broken: 1
				/// shorter than 5, 2 longer than 256, 3 no '@', 4 '@' first, 5 bad local character,
				/// 11 local part starting or ending with '.', 6 no '.' after '@', 7 empty domain
				/// label, 10 last label under 2 characters, 8 bad domain character, 9 hyphen in the
				/// last label. The address is lowercased first, so case does not matter.
				/// </summary>
				public int ValidateAddress(string Address)
				{
					int nAddrLen = Address.Length;

					if (nAddrLen < 5)
						return 1;
					if (nAddrLen > MAX_THREADS)
						return 2;
					string szAddr = Address.ToLower();
					int nPos = szAddr.IndexOf('@');
					if (nPos == -1)
						return 3; 
					if (nPos <= 0) 
						return 4;
	
					int i;
					for (i=0; i<nPos; i++)
						if ((szAddr[i] < 'a' || szAddr[i] > 'z') && 
							(szAddr[i] < '0' || szAddr[i] > '9') &&
							szAddr[i] !='_' && szAddr[i] != '-' && szAddr[i] != '.' &&
							szAddr[i] != '\'' && szAddr[i] != '+') 
							return 5;

					// Now check everything after @
					if (szAddr[0] == '.' || szAddr[nPos - 1] == '.') 
						return 11;
	
					// No internal domains yet (i.e. user@hostname)
					if (szAddr.IndexOf('.', nPos) == -1) 
						return 6;
	
					// Walks the domain one label at a time. i runs up to nAddrLen inclusive so the
					// end of the string closes the last label. Example: for domain part x.yz, the
					// '.' closes label x and the end closes yz, which meets the two-character
					// minimum, so 0 is returned.
					i = nPos + 1;
					int nStart = i;
					for(; i <= nAddrLen; i++)
					{
						if (i == nAddrLen || szAddr[i] == '.')
						{
							int nEnd = i - 1;
							if (nStart > nEnd) 
								return 7; // empty field
							if (i == nAddrLen && (nEnd - nStart + 1) < 2) 
								return 10;	// tld too short
							for (int j=nStart; j <= nEnd; j++)
							{
								if (szAddr[j] < 'a' || szAddr[j] > 'z')	
									if (szAddr[j] < '0' || szAddr[j] > '9')	
										if (szAddr[j] != '-')
											return 8;	// invalid character
								// Hyphens are rejected only in the final label; inner labels may
								// contain them anywhere.
								if (i == nAddrLen && szAddr[j] == '-') 
									return 9;
							}

							nStart = i + 1;
						}
					}

					return 0;
				}

				/// <summary>
				/// Looks for the original recipient of a bounce, searching only after the first
				/// blank line. It first tries a whole line introduced by one of the indentation
				/// prefixes, then the first '&lt;...&gt;' pair that validates. Returns null when
				/// there is no blank line or nothing validates.
				/// </summary>
				public string FindBouncedEmail()
				{
					string sResult = null;
					string sAddr = null;

					int nBegin = message.IndexOf("\r\n\r\n");

					if (nBegin == -1)
						return null;

					// Possible formats in a bounced message: an indented address line,
					// or an address in angle brackets.

					string[] arsPrefixes = {
												"       ", 
												"\r\n  ",
												"\r\n   " 
										   };


					foreach (string szPrefix in arsPrefixes)
					{
						// Only the first occurrence of each prefix is tried. The candidate runs
						// from after the prefix to the next CRLF and must validate as a whole, so
						// any trailing text makes it fail.
						int nLineBeg = message.IndexOf(szPrefix, nBegin + 1);
						if (nLineBeg != -1)
						{
							int nLineEnd = message.IndexOf("\r\n", nLineBeg + 1);
							if (nLineEnd != -1)
							{
								string sLine = message.Substring(nLineBeg + szPrefix.Length, nLineEnd - nLineBeg - szPrefix.Length);
								if(ValidateAddress(sLine) == 0)
								{
									return sLine;
								}
							
							}
						}
					}

					// Each rejected candidate moves the search past its closing '>'. The loop ends
					// when no further complete bracket pair remains.
					while (true)
					{
						int nAddrBegin = message.IndexOf('<', nBegin + 1);
						if (nAddrBegin == -1)
							break;

						int nAddrEnd = message.IndexOf('>', nAddrBegin + 1);
						if (nAddrEnd == -1)
							break;

						sAddr = message.Substring(nAddrBegin + 1, nAddrEnd-nAddrBegin-1);

						// Strips a case-insensitive mailto: scheme so a link-style address can
						// validate.
						if (sAddr.Length > 7 && string.Compare(sAddr.Substring(0, 7), "mailto:", true) == 0)
							sAddr = sAddr.Substring(7);

						// Addresses can be on two lines, remove "=\r\n" which indicates line break.
						sAddr = sAddr.Replace("=\r\n", "");

						if(ValidateAddress(sAddr) == 0)
						{
							sResult = sAddr;
							break;
						}
						else
							nBegin = nAddrEnd+1;
					}

					return sResult;
				}

				/// <summary>
				/// Saves the message text as UTF-8 into strFolder, which must end with a separator
				/// because the name is appended directly. Returns the full path, or null with error
				/// set to the exception message.
				/// </summary>
				public string Download(string strFolder)
				{
					string strResult;
	
					try
					{
						DateTime dt = System.DateTime.Now;
						// The name is the eight bytes of the current time as an OLE Automation
						// date, printed from b[7] down to b[0]. On a little-endian machine that
						// puts the most significant byte first. A random number below 10000
						// follows, separating files written at the same instant.
						byte[] b = BitConverter.GetBytes(dt.ToOADate());
						string strFilename = string.Format("{0:x02}{1:x02}{2:x02}{3:x02}{4:x02}{5:x02}{6:x02}{7:x02}-{8}.eam-rcv", b[7], b[6], b[5], b[4], b[3], b[2], b[1], b[0], m_objRnd.Next(10000));
						System.IO.FileStream fs = new System.IO.FileStream(strFolder + strFilename, System.IO.FileMode.Create);
	
						try
						{
							byte[] bArray = System.Text.Encoding.UTF8.GetBytes(message);
							fs.Write(bArray, 0, bArray.Length);
							strResult = strFolder + strFilename;
						}
						finally
						{
							fs.Close();
						}
                    }
					catch(Exception e)
					{
						error = e.Message;
						strResult = null;
					}

					return strResult;
				}
			}
			/// <summary>
			/// Static, so every Pop3Message draws Download name suffixes from this single
			/// generator.
			/// </summary>
			private static Random m_objRnd = new Random();

			/// <summary>
			/// Connects and authenticates. The greeting must begin with +OK. If it contains '&lt;',
			/// '&gt;' and '@', APOP is used with the bracketed timestamp; otherwise USER and PASS
			/// are sent in clear text.
			/// </summary>
			public virtual void Connect(string server, string username, string password, int port)
			{
				base.Connect(server, port);

				string szAPOP, sz, szCommand;

				sz = Response();
				if (sz.Substring(0, 3) != "+OK")
					throw new QueueException(QueueError.QM_RECEIVED, sz);

				if (sz.IndexOf('<') >= 0 && sz.IndexOf('>') >= 0 && sz.IndexOf('@') >= 0)
				{
					// Key spans from the first '<' to the first '>' inclusive. The MD5 digest of
					// that text followed by the password is sent as lowercase hex.
					string Key = sz.Substring(sz.IndexOf('<'), sz.IndexOf('>') - sz.IndexOf('<') + 1);
					
					// Concatenate Key and password
					Key += password;
					
					// md5-encrypt Key
					Evneno.Email.TlsBlob ClearBlob = new Evneno.Email.TlsBlob(System.Text.Encoding.UTF8.GetBytes(Key));
					Evneno.Email.TlsBlob KeyBlob = Evneno.Email.TlsBlob.MD5(ClearBlob);
					string Sig = KeyBlob.ToString().ToLower();
					
					szAPOP = "APOP " + username + " " + Sig + "\r\n";

					Write(szAPOP);
					
					sz = Response();				
					if (sz.Substring(0, 3) != "+OK")
						throw new QueueException(QueueError.QM_RECEIVED, sz);
				}
				else
				{
					szCommand = "USER " + username + "\r\n";
					Write(szCommand);
					
					sz = Response();				
					if (sz.Substring(0, 3) != "+OK")
						throw new QueueException(QueueError.QM_RECEIVED, sz);				
			
					szCommand = "PASS " + password + "\r\n";
					Write(szCommand);

					sz = Response();
					if (sz.Substring(0, 3) != "+OK")
						throw new QueueException(QueueError.QM_RECEIVED, sz);
				}
			}

			/// <summary>
			/// Encodes with ASCII, so characters outside that range are sent as '?'.
			/// </summary>
			internal virtual void Write(string message)
			{ 
				System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding();
				byte[] b = ascii.GetBytes(message);
				
				NetworkStream stream = GetStream();
				stream.Write(b, 0, b.Length);
			}
			
			/// <summary>
			/// Sends LIST, then parses each following line as number and size until the lone '.'
			/// line ends the list.
			/// </summary>
			public ArrayList List()
			{				
				string szCommand, sz;
				ArrayList list = new ArrayList();

				szCommand = "LIST\r\n";
				Write(szCommand);
				
				sz = Response();
				if (sz.Substring(0, 3) != "+OK")
					throw new QueueException(QueueError.QM_RECEIVED, sz);

				while (true)
				{
					sz = Response();
					if (sz == ".\r\n") 
						break; // that is the terminating response to LIST, []
					
					Pop3Message res = new Pop3Message();

					string [] strings = sz.Split(new char[]{' '});

					res.number = int.Parse(strings[0]);
					res.bytes = int.Parse(strings[1]);

					res.retrieved = false;

					list.Add(res);
				}

				return list;
			}
			
			/// <summary>
			/// Reads one byte at a time so no bytes beyond the line end are taken from the stream.
			/// Stops at LF, at 10240 bytes, or when Read returns no byte; in that last case the
			/// text read so far, possibly empty, is returned.
			/// </summary>
			internal virtual string Response()
			{
				System.Text.ASCIIEncoding strEncoder = new System.Text.ASCIIEncoding();
				byte [] cResponse = new byte[1024 * 10]; // convert into string

                NetworkStream stream = GetStream();

				int nLen = 0; // length of read information
              
                while (true)
                {
					byte [] cOneCharacter = new byte[2]; 
                    int n = stream.Read(cOneCharacter, 0, 1);
                    if (n != 1)
                        break;

					cResponse[nLen] = cOneCharacter[0];
					nLen ++;

                    if (nLen >= cResponse.Length || cOneCharacter[0] == '\n')
                        break;
                }

				return strEncoder.GetString(cResponse, 0, nLen);
			}

			public void Disconnect()
			{
				string szCommand;
				szCommand = "QUIT\r\n";
				Write(szCommand);
				
				string sz;
				sz = Response();	
				if (sz.Substring(0, 3) != "+OK")
					throw new QueueException(QueueError.QM_RECEIVED, sz);
			}

			/// <summary>
			/// Copies number and size into a new message, sends RETR, and appends every line with
			/// its CRLF until the '.' line. An empty read means the connection closed and throws.
			/// Lines are appended exactly as received.
			/// </summary>
			public Pop3Message Retrieve(Pop3Message rhs)
			{
				string szCommand, sz;
				Pop3Message ret = new Pop3Message();
				ret.bytes = rhs.bytes;
				ret.number = rhs.number;
				
				szCommand = "RETR " + rhs.number + "\r\n";
				Write(szCommand);				
				
				sz = Response();
				if (sz.Substring(0, 3) != "+OK")
					throw new QueueException(QueueError.QM_RECEIVED, sz);

				ret.retrieved = true;

				while (true)
				{
					sz = Response();
					
					if (sz == ".\r\n") 
						break;
					if (sz.Length == 0)
						throw new QueueException(QueueError.QM_RECEIVED, "Connection closed while retrieving message " + rhs.number + ".");

					ret.message += sz;
				}

				return ret;
			}

			/// <summary>
			/// DELE only marks the message; the server removes it when QUIT is processed in
			/// Disconnect.
			/// </summary>
			public void Delete(Pop3Message rhs)
			{
				string szCommand;
				szCommand = "DELE " + rhs.number + "\r\n";
				Write(szCommand);
				string sz;
				sz = Response();
				if (sz.Substring(0, 3) != "+OK")
					throw new QueueException(QueueError.QM_RECEIVED, sz);
			}
		}

		/// <summary>
		/// POP3 over implicit TLS. Write reads each whole reply through the TLS layer and buffers
		/// it, and Response hands out lines from that buffer instead of reading the network.
		/// </summary>
		public class Pop3Ssl : Pop3
		{
			private Evneno.Email.TlsManager m_objTls = new Evneno.Email.TlsManager();
			/// <summary>
			/// Set by Write for LIST and RETR, so IsEntireReplyReceived waits for the CRLF '.' CRLF
			/// terminator rather than the first CRLF.
			/// </summary>
			private bool m_bMultilineResponse;
			/// <summary>
			/// Copy of the last complete reply. m_nPtr marks the start of the next unread line and
			/// m_nBufferLen the end of the data.
			/// </summary>
			private byte[] m_pBuffer;
			private int m_nBufferLen;
			private int m_nPtr;

			/// <summary>
			/// A single-line reply is complete when its bytes end with CRLF; a multi-line reply is
			/// complete when they end with CRLF '.' CRLF.
			/// </summary>
			internal bool IsEntireReplyReceived(byte[] pReply)
			{
				int nSize = pReply.Length;

				if (!m_bMultilineResponse)
				{
					if (nSize >= 2 && pReply[nSize - 2] == 0x0D && pReply[nSize - 1] == 0x0A)
						return true;
				}
				else
				{
					if (nSize >= 5 && 
						pReply[nSize - 5] == 0x0D && 
						pReply[nSize - 4] == 0x0A && 
						pReply[nSize - 3] == 0x2E && 
						pReply[nSize - 2] == 0x0D && 
						pReply[nSize - 1] == 0x0A
						)
						return true;
				}
				
				
				return false;
			}

			/// <summary>
			/// Port 99512 is mapped to 995 with TLS 1.2 forced. The TLS handshake runs right after
			/// the TCP connect, before any POP3 text.
			/// </summary>
			public override void Connect(string server, string username, string password, int port)
			{
				m_bMultilineResponse = false;

                // Support special port number 99512 which enforces TLS 1.2 use
				if (port == 99512) {
                    port = 995;
                    m_objTls.SetTlsVersion(Evneno.Email.TlsManager.TLS_VERSION_1_2);
                }

				base.Connect(server, port);

				m_objTls.SetSocket(Client);
				m_objTls.m_strHost = server;

				if (m_objTls.DoHandshake() == false)
					throw new QueueException(QueueError.QM_RECEIVED, m_objTls.m_bstrError);


				string sz, szCommand;

				// If the handshake has not already taken in the server greeting, Write("") sends
				// no command bytes but still waits for and buffers the greeting.
				if (m_objTls.m_bSMTPGreetingReceived == false)
				{
					Write("");

					sz = Response();
					if (sz.Substring(0, 3) != "+OK")
						throw new QueueException(QueueError.QM_RECEIVED, sz);
				}

                // OAuth support, in case of XAUTH just send Bearer authorization token in the password field
                // which should start with "[OAUTH]"
                //
                if (password != null &&  password.Length > 7 && password.Substring(0, 7).Equals("[OAUTH]", StringComparison.InvariantCultureIgnoreCase)) {

                    // XOAUTH2 initial response: user and Bearer token separated by Ctrl-A bytes
                    // and closed by two of them, then base64-encoded. The token is the password
                    // minus its 7-character [OAUTH] prefix.
                    string authString = string.Format("user={0}\u0001auth=Bearer {1}\u0001\u0001", username, password.Substring(7));
                    string command = String.Concat("AUTH XOAUTH2 ", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(authString)), "\r\n");

                    Write(command);

                    sz = Response();
                    if (sz.Substring(0, 3) != "+OK")
                        throw new QueueException(QueueError.QM_RECEIVED, sz);
                }

				else
				{
					szCommand = "USER " + username + "\r\n";
					Write(szCommand);

					sz = Response();				
					if (sz.Substring(0, 3) != "+OK")
						throw new QueueException(QueueError.QM_RECEIVED, sz);				
		
					szCommand = "PASS " + password + "\r\n";
					Write(szCommand);

					sz = Response();
					if (sz.Substring(0, 3) != "+OK")
						throw new QueueException(QueueError.QM_RECEIVED, sz);
				}
			}

			/// <summary>
			/// Unlike the base class, this also receives the entire reply. It loops on Receive into
			/// one blob until IsEntireReplyReceived accepts the bytes, then copies them. Each Write
			/// therefore replaces the previous buffer and resets the read position.
			/// </summary>
			internal override void Write(string message)
			{ 
				if (message.Length >= 3 &&
					(message.Substring(0, 4) == "LIST" || message.Substring(0, 4) == "RETR")
					)
					m_bMultilineResponse = true;
				else
					m_bMultilineResponse = false;

				byte[] bArray = System.Text.Encoding.UTF8.GetBytes(message);
				m_objTls.SocketSend(bArray, 0, bArray.Length, false);

				Evneno.Email.TlsBlob Blob = new Evneno.Email.TlsBlob();
				do 
				{
					m_objTls.Receive (Blob);
				} while ( this.IsEntireReplyReceived(Blob.m_pBuffer) == false);

				// Keep a copy of the data
				m_pBuffer = new byte[Blob.Length];
				System.Array.Copy(Blob.m_pBuffer, m_pBuffer, Blob.Length);
				m_nBufferLen = Blob.Length;
				m_nPtr = 0;
			}
			
			/// <summary>
			/// Returns the next CRLF-terminated line of the buffered reply, CRLF included, and
			/// moves m_nPtr past it. Once the buffer is exhausted it returns an empty string, which
			/// Retrieve treats as a closed connection.
			/// </summary>
			internal override string Response()
			{
				for (int i = m_nPtr; i < m_nBufferLen; i++)
				{
					if (i > 0 && m_pBuffer[i - 1] == 0x0D && m_pBuffer[i] == 0x0A)
					{
						string s = System.Text.Encoding.UTF8.GetString(m_pBuffer, m_nPtr, i - m_nPtr + 1);
						m_nPtr = i + 1;
						return s;
					}
				}

				return "";
			}
		}
		#endregion

		#region QueueManager Fields and Public Methods

		/// <summary>
		/// Event log source name, shared by WriteToEventLog and CreateSubfolders.
		/// </summary>
		const string m_strServiceName = "EmailAgent.NET";

		#region Processing Threads related fields
		Thread m_objWaiterThread; 
		#endregion

		#region Queue Fields
		/// <summary>
		/// Folder holding the queued message files. SetConfigProperty guarantees a trailing
		/// backslash, so file and folder names are appended directly.
		/// </summary>
		string m_strQueuePath = null;
		string m_strName = "";
		string m_strQueueName = "";
		/// <summary>
		/// Milliseconds to wait before rescanning an empty queue folder (PollQueue seconds times
		/// 1000).
		/// </summary>
		int m_nNextPollingIfEmpty = 10000;
		/// <summary>
		/// Seconds a failed message waits before its next attempt (RepeatAfter minutes times 60).
		/// </summary>
		int m_nWaitTillNextAttempt = 600;
		/// <summary>
		/// Seconds after the time stamped in a file name beyond which delivery is abandoned
		/// (CancelSending minutes times 60).
		/// </summary>
		int m_nCancelAfter = 300;

		/// <summary>
		/// True moves sent files to Sent; false deletes them.
		/// </summary>
		bool m_bMoveToSent = true;
		#endregion

		#region SMTP related fields
		public string m_strHost = null;
		public string m_strUsername = null;
		public string m_strPassword = null;
		int m_nPort = 25;
		/// <summary>
		/// Socket timeout in milliseconds. Values above 1000000 encode separate send and receive
		/// timeouts, which ConnectSmtp decodes.
		/// </summary>
		int m_nTimeout = 3000;
		/// <summary>
		/// 0 means plain, 1 TLS 1.0, 2 TLS 1.2. A queue file's HOST line can override it per
		/// message.
		/// </summary>
		int m_nTls = 0;

		/// <summary>
		/// When set, each recipient goes directly to its MX hosts instead of through m_strHost.
		/// </summary>
		bool m_bDNSMode = false;
		IPAddress m_objDNSServer = null;
		#endregion

		#region Logging Fields
		/// <summary>
		/// Set when LogAll is False; successful sends are then not written to the log.
		/// </summary>
		bool m_bLogOnlyErrors;
		string m_strLogType = "Daily";
		#endregion

		#region POP3 fields
		bool m_bPOP3 = false;
		string m_strPOP3Host = null;
		string m_strPOP3Username = null;
		string m_strPOP3Password = null;
		bool m_bLogPOP3 = false;
		int m_nPOP3Port = 110;
		/// <summary>
		/// Milliseconds between POP3 polls (POP3Poll minutes times 60000).
		/// </summary>
		int m_nPOP3NextPoll = 600000;
		#endregion

		#region Debug flags
		uint m_nDebugFlags = 0;
		#endregion

		#region Threading Coordination Fields
		/// <summary>
		/// Guards m_objQueue and is also the Monitor that idle workers wait on in RemoveFromQueue.
		/// </summary>
		object m_objQueueLock = new object();
		/// <summary>
		/// Serializes appends to the log file across all threads of this manager.
		/// </summary>
		object m_objLogLock = new object();
		/// <summary>
		/// File names found by the poll thread that are waiting for a worker.
		/// </summary>
		System.Collections.Queue m_objQueue = new System.Collections.Queue();

		public QueueManager(string strName)
		{
			m_strName = strName;
		}

		/// <summary>
		/// Guards m_nMasterThreadCount, the number of running workers, which AddMoreThreads uses as
		/// the next worker id.
		/// </summary>
		object m_objCountLock = new object();
		int m_nMasterThreadCount = 0;
		/// <summary>
		/// Configured number of workers. A worker whose id is at or above it stops at the top of
		/// its loop.
		/// </summary>
		int m_nThreadCount = 0;
		/// <summary>
		/// Wait handles the poll and POP3 threads sleep on. Stop sets both so those threads see the
		/// flag at once.
		/// </summary>
		AutoResetEvent m_objPollEvent = new AutoResetEvent(false);
		AutoResetEvent m_objPop3Event = new AutoResetEvent(false);
		readonly object m_objStopLock = new Object();
		bool m_bStopping;
		/// <summary>
		/// One status byte per worker slot, laid out as described at STATUS_THREAD_MASK. Workers
		/// and LogMessage write it; GetThreadStatus reads it and clears the outcome bits.
		/// </summary>
		byte[] m_arrStatus = new byte[MAX_THREADS];
		/// <summary>
		/// POP3 thread state, reported as the first byte of GetThreadStatus.
		/// </summary>
		byte m_nPOP3Status;
		#endregion

		/// <summary>
		/// Clears the queue and events, then starts the poll thread, m_nThreadCount workers with
		/// ids 0 to m_nThreadCount-1, the POP3 thread, and a waiter that joins them all.
		/// </summary>
		public void Start()
		{
			m_bStopping = false;

			m_objQueue.Clear();
			m_objPollEvent.Reset();
			m_objPop3Event.Reset();

			List<Thread> Threads = new List<Thread>();

			// Start Message Processing Threads
			Thread objMsgPollThread = new Thread(new ThreadStart(this.MessagePollThread));
			objMsgPollThread.Start();
			Threads.Add(objMsgPollThread);

			// Slots are reset before any worker starts, so each worker's first SetStatus works on
			// a clean byte.
			for (int i = 0; i < m_arrStatus.Length; i++)
				m_arrStatus[i] = STATUS_THREAD_DISABLED;

			m_nPOP3Status = STATUS_THREAD_DISABLED;

			for (int i = 0; i < m_nThreadCount; i++ )
			{
				Thread objMsgProcThreads = new Thread(new ParameterizedThreadStart(MessageProcessingThread));
				objMsgProcThreads.Start(i);

				Threads.Add(objMsgProcThreads);
			}

			// Start POP3 Polling Thread
			Thread objPop3PollThread = new Thread(new ThreadStart(Pop3PollingThread));
			objPop3PollThread.Start();

			Threads.Add(objPop3PollThread);

			// Start Waiter Thread
			m_objWaiterThread = new Thread (new ParameterizedThreadStart(WaiterThreadProc));
			m_objWaiterThread.Start(Threads);
		}

		/// <summary>
		/// Joins the threads one by one, so it ends only when every listed thread has ended;
		/// IsStopped checks it.
		/// </summary>
		void WaiterThreadProc(object list)
		{
			TraceWrite("Waiter thread starts.", DEBUG_FLAG_WAITER_THREAD);
			foreach (Thread thread in (List<Thread>)list)
			{
				thread.Join();
			}
			TraceWrite("Waiter thread ends.", DEBUG_FLAG_WAITER_THREAD);
		}

		/// <summary>
		/// Raises m_nThreadCount first so the new ids pass the worker loop's limit check. It then
		/// starts extra workers numbered from the current running count, stopping at MAX_THREADS.
		/// The new waiter joins the previous waiter plus the new workers and replaces
		/// m_objWaiterThread, so IsStopped still waits for every earlier thread through the chain.
		/// </summary>
		void AddMoreThreads(int nHowManyMore)
		{
			int nOldCount = m_nThreadCount;
			m_nThreadCount += nHowManyMore;

			List<Thread> OldThreads = new List<Thread>();
			OldThreads.Add (m_objWaiterThread);

			Thread objWaiterThread = new Thread (new ParameterizedThreadStart(this.WaiterThreadProc));
			m_objWaiterThread = objWaiterThread;

			int nMasterThread = m_nMasterThreadCount;

			for(int i = nOldCount; i < nOldCount+nHowManyMore; i++)
			{
				if (nMasterThread < MAX_THREADS)
				{
					Thread objMsgProcThreads = new Thread(new ParameterizedThreadStart(MessageProcessingThread));
					objMsgProcThreads.Start(nMasterThread++);
		
					OldThreads.Add (objMsgProcThreads);
				}
			}

			objWaiterThread.Start(OldThreads);
		}

		/// <summary>
		/// Pulse wakes one worker blocked in RemoveFromQueue.
		/// </summary>
		void AddToQueue(string strName)
		{
			lock (m_objQueueLock)
			{
				m_objQueue.Enqueue(strName);
				Monitor.Pulse(m_objQueueLock);
			}
		}

		/// <summary>
		/// Blocks until a name is queued or stopping begins, and returns null when stopping with an
		/// empty queue or when the rename fails. The claim is a rename to .eam-busy made while
		/// holding the lock, so two workers cannot take the same file and the poll pattern no
		/// longer matches it.
		/// </summary>
		string RemoveFromQueue(int id)
		{
			string strName, strPath;

			lock(m_objQueueLock)
			{
				while (m_objQueue.Count == 0 && Stopping == false)
				{
					Monitor.Wait(m_objQueueLock);
				}

				if (m_objQueue.Count == 0)
					return null;

				strName = (string)m_objQueue.Dequeue();

				TraceWrite("Thread " + id.ToString() + " acquired file " + strName + ".", DEBUG_FLAG_ACQUIRE);

				strPath = m_strQueuePath + Path.GetFileNameWithoutExtension(strName) + ".eam-busy";

				try
				{
					File.Move(m_strQueuePath + strName, strPath);
				}
				catch(Exception e)
				{
					// A missing file is only traced; any other rename error is also written to the
					// log.
					if (e.GetType() != typeof(FileNotFoundException))
						LogMessage(QueueError.QM_SYSTEM, "Queue message file renaming error: " + e.Message, null);

					TraceWrite("Queue message file renaming error: " + e.Message, QueueManager.DEBUG_FLAG_RENAME);
					return null;
				}

				return Path.GetFileNameWithoutExtension(strName) + ".eam-busy";
			}
		}

		void IncrementThreadCount()
		{
			lock (m_objCountLock)
			{
				m_nMasterThreadCount++;
			}
		}

		void DecrementThreadCount()
		{
			lock (m_objCountLock)
			{
				m_nMasterThreadCount--;
			}
		}

		/// <summary>
		/// Scans the folder only while the in-memory queue is empty and skips files whose
		/// LastWriteTime lies in the future, which is how workers schedule retries. After a scan it
		/// waits 1 second if work exists, or m_nNextPollingIfEmpty when nothing was found, unless
		/// Stop signals sooner.
		/// </summary>
		void MessagePollThread()
		{
			TraceWrite("Message Poll thread starts.", DEBUG_FLAG_POLL_THREAD);

			while (Stopping == false)
			{
				int nRecordsAdded = 0;
				int nTimeout = 1000;

				if (m_objQueue.Count == 0)
				{
				    FileInfo[] files = null;
                    try {
                        DirectoryInfo objDir = new DirectoryInfo(m_strQueuePath);

                        // When EmailAgent.NET copies file into our queue,
                        // it uses extension like .eam-n0, .eam-n3
                        files = objDir.GetFiles("*.eam-n*");
                    }
				    catch (Exception e)
				    {
						LogMessage(QueueError.QM_SYSTEM, "Failed to poll message queue folder: " + e.Message, null);
				    }

                    if (files != null)
                    {
                        foreach (FileInfo file in files)
                        {
                            // Process timed requests
                            if (file.LastWriteTime <= System.DateTime.Now)
                            {
                                AddToQueue(Path.GetFileName(file.Name));
                                nRecordsAdded++;
                            }
                        }
                    }
                    

					TraceWrite("Items in Queue: " + m_objQueue.Count + ". Added " + 
						nRecordsAdded + " messages from " + m_strQueuePath + ".", DEBUG_FLAG_POLL_ADD_THREAD);
				}

				if (nRecordsAdded == 0 && m_objQueue.Count == 0)
					nTimeout = m_nNextPollingIfEmpty;

				// Returns early when Stop sets the event, so the loop condition is rechecked at
				// once.
				m_objPollEvent.WaitOne(nTimeout, false);
			}

			// Wakes every worker waiting in RemoveFromQueue so they see Stopping and return.
			lock (m_objQueueLock)
			{
				Monitor.PulseAll(m_objQueueLock);
			}

			TraceWrite("Message Poll thread ends.", DEBUG_FLAG_POLL_THREAD);
		}

		/// <summary>
		/// A state value (disabled, idle or active) first clears the low-nibble state bits while
		/// keeping the outcome bits; an outcome value is just ORed in. Example: a slot holding
		/// ERROR|ACTIVE (0x44) set to IDLE becomes 0x40 | 0x02 = 0x42.
		/// </summary>
		void SetStatus(object id, byte status)
		{
			if (
				status == STATUS_THREAD_DISABLED ||
				status == STATUS_THREAD_IDLE ||
				status == STATUS_THREAD_ACTIVE 
				)
				m_arrStatus[(int)id] &= STATUS_THREAD_MASK; // clear everything except thread flags

			m_arrStatus[(int)id] |= status;
		}

		/// <summary>
		/// Worker loop: claim a file, send it, then route it by result. Success goes to Sent as
		/// .eam-new (or the file is deleted). QM_ERROR or a passed deadline goes to Failed. Any
		/// other result goes back into the folder as .eam-next, with its LastWriteTime pushed ahead
		/// by the retry delay.
		/// </summary>
		void MessageProcessingThread(object id)
		{
			TraceWrite("Thread " + id + " starts.", DEBUG_FLAG_MSG_THREAD);

			IncrementThreadCount();

			while(Stopping == false)
			{
				// Lets a lowered Sessions value retire higher-numbered workers. The check runs
				// only between files, so a worker blocked waiting for work exits after its next
				// wake-up and file.
				if ((int)id >= m_nThreadCount)
				{
					SetStatus(id, STATUS_THREAD_DISABLED);
					TraceWrite("Thread " + id + " ends.", DEBUG_FLAG_MSG_THREAD);
					DecrementThreadCount();
					return;
				}

				SetStatus(id, STATUS_THREAD_IDLE);

				string szFile = RemoveFromQueue ((int)id);
				

				if (szFile != null)
				{
					SetStatus(id, STATUS_THREAD_ACTIVE);
					QueueManagerContext ctx = new QueueManagerContext();
					ctx.m_id = (int)id;

					QueueError result = QueueError.QM_SUCCESS;
					try
					{
						ctx.m_filename = Path.GetFileNameWithoutExtension(szFile);
						result = SendMessage(m_strQueuePath + szFile, ctx);

						if (result == QueueError.QM_SUCCESS)
						{
							if (m_bMoveToSent == true)
								File.Move(m_strQueuePath + szFile, m_strQueuePath + "Sent\\" + Path.GetFileNameWithoutExtension(szFile) + ".eam-new");
							else
								File.Delete(m_strQueuePath + szFile);
						}
						else 
						{
							// The deadline comes from the timestamp at the start of the file name;
							// a name that cannot be parsed counts as expired.
							bool bToCancel = IsTimeToCancel(szFile);
							
							if (result == QueueError.QM_ERROR || bToCancel)
							{
								File.Move(m_strQueuePath + szFile, m_strQueuePath + "Failed\\" 
									+ Path.GetFileNameWithoutExtension(szFile) + ".eam-new");

								if (bToCancel)
									LogMessage(QueueError.QM_ERROR, "Delivery deadline exceeded.", ctx);
							}
							else
							{
								// rename files for reprocessing
								File.SetLastWriteTime(m_strQueuePath + szFile, System.DateTime.Now.AddSeconds(m_nWaitTillNextAttempt));
								// .eam-next still matches the poll pattern *.eam-n*, so the file
								// is queued again once its LastWriteTime has passed.
								File.Move(m_strQueuePath + szFile, m_strQueuePath + 
									Path.GetFileNameWithoutExtension(szFile) + ".eam-next");
							}
						}
					}
					catch (Exception e)
					{
						// Any exception while routing the file deletes it and logs both errors.
						try
						{
							File.Delete(m_strQueuePath + szFile);
						}
						catch (Exception e1)
						{
							LogMessage(QueueError.QM_SYSTEM, "Error deleting file from the queue: " + e1.Message, ctx);
						}

						LogMessage(QueueError.QM_SYSTEM, "Error moving file from the queue: " + e.Message, ctx);
					}

					// Marks COMPLETE only when this send succeeded and no other file is waiting.
					if (m_objQueue.Count == 0 && result == QueueError.QM_SUCCESS)
						SetStatus(id, STATUS_THREAD_COMPLETE);

				}
			}

			TraceWrite("Thread " + id + " ends.", DEBUG_FLAG_MSG_THREAD);

			SetStatus(id, STATUS_THREAD_DISABLED);

			DecrementThreadCount();
		}

		/// <summary>
		/// Reads bytes one at a time, dropping CR and LF, and stops after a CR LF pair. Each byte
		/// becomes one char directly, so bytes above 127 map to the same code point rather than
		/// being decoded as UTF-8.
		/// </summary>
		bool ReadLine(BinaryReader br, out string strNext)
		{
			StringBuilder strb = new StringBuilder();

			int nPreviousChar = 0, nCurrentChar = 0;

			byte[] b = new byte[1];
			while (br.Read(b, 0, b.Length) != 0)
			{
				nCurrentChar = b[0];

				if (nCurrentChar != '\r' && nCurrentChar != '\n')
					strb.Append((char)nCurrentChar);

				if (nPreviousChar == '\r' && nCurrentChar == '\n')
					break;

				nPreviousChar = nCurrentChar;
			}

			strNext = strb.ToString();

			return (!(nCurrentChar == -1));
		}

		/// <summary>
		/// Replays one queue file, read in three sections. Settings lines (HOST, USER, PASS, PORT,
		/// TOUT) come first, up to the HELO or EHLO line. Envelope lines follow, up to DATA, and
		/// the raw body is handed to SendDATAandBeyond. Exceptions are logged and returned as the
		/// error code, and the finally block closes the connection.
		/// </summary>
		QueueError SendMessage(string strPath, QueueManagerContext objCtx)
		{
			string strHost = m_strHost;
			string strUsername = m_strUsername;
			string strPassword = m_strPassword;
			int nPort = m_nPort;
			int nTimeout = m_nTimeout;
			int nTls = m_nTls;
			string strHelo = null;

			string strNext;

			bool bOverride = false;

			FileStream fs;

			try
			{
				using (fs = new FileStream(strPath, FileMode.Open, FileAccess.Read, FileShare.None))
				// Any failure in the try block gets catched a couple blocks down below and message is reported
				// as system error and retried if necessary.
				//
				{

					BinaryReader br = new BinaryReader(fs);

					// Get auth information

					while (ReadLine(br, out strNext))
					{
						// Every settings line needs at least a four-letter keyword. A shorter line
						// aborts with QM_ERROR, which sends the file to Failed.
						if (strNext.Length < 4)
							throw new QueueException(QueueError.QM_ERROR, "Invalid message file format, line too short.");

						string strCommand = strNext.Substring(0, 4);

						if (string.Compare(strCommand, "HELO") == 0 || string.Compare(strCommand, "EHLO") == 0)
						{
							strHelo = strNext; // read this line at message send
							break;
						}
						if (string.Compare(strCommand, "HOST") == 0)
						{
							// Text after "HOST " is the host list, and its trailing spaces choose
							// TLS. Two spaces give 2 (TLS 1.2), one space gives 1 (TLS 1.0), none
							// gives plain, overriding the queue's TLS setting.
							strHost = strNext.Substring(5, strNext.Length - 5);

							nTls = 0;
							if (strHost.Length >= 2 && '\x20' == strHost[strHost.Length - 1] && '\x20' == strHost[strHost.Length - 2])
							{
								strHost = strHost.Trim();
								nTls = 2;
							}
							else if (strHost.Length >= 1 && '\x20' == strHost[strHost.Length - 1])
							{
								strHost = strHost.Trim();
								nTls = 1;
							}

							bOverride = true;
						}

						// USER, PASS, PORT and TOUT overrides count only when text follows the
						// keyword and its separator. PORT and TOUT use TryParse, which stores 0
						// for unparsable text. TOUT is taken in raw milliseconds, unlike the
						// configured Timeout.
						if (string.Compare(strCommand, "USER") == 0 && strNext.Length > 5)
							strUsername = strNext.Substring(5, strNext.Length - 5);
						else if (string.Compare(strCommand, "PASS") == 0 && strNext.Length > 5)
							strPassword = strNext.Substring(5, strNext.Length - 5);
						else if (string.Compare(strCommand, "PORT") == 0 && strNext.Length > 5)
							int.TryParse(strNext.Substring(5, strNext.Length - 5), out nPort);
						else if (string.Compare(strCommand, "TOUT") == 0 && strNext.Length > 5)
							int.TryParse(strNext.Substring(5, strNext.Length - 5), out nTimeout);
						else if (string.Compare(strCommand, "DATA") == 0)
						{
							// DATA before any HELO/EHLO line means the file has no usable
							// dialogue, so it is deleted and reported as QM_ERROR.
							File.Delete(strPath);
							throw new QueueException(QueueError.QM_ERROR, "Invalid message format, HELO or EHLO not found.");
						}
					}
	
					// A PORT override holds only when the same file also set HOST; otherwise the
					// configured port is restored.
					if (!bOverride) // none of the host overrides found
						nPort = m_nPort;

					// Get recipient and sender informaiton;

					List<string> results = new List<string>();

					// Envelope lines are stored with CRLF restored for replay, and each is shown
					// to the context for logging. The DATA line itself is not stored, because
					// SendDATAandBeyond sends it.
					while (ReadLine(br, out strNext))
					{
						if (strNext.Length < 4)
							throw new QueueException(QueueError.QM_ERROR, "Invalid message file format, line shorter than 4 characters.");

						string strCommand = strNext.Substring(0, 4);
	
						objCtx.SetFromAndTo(strNext);

						if (string.Compare(strCommand, "DATA") == 0)
							break;
		
						results.Add(strNext + "\r\n"); 
					}

					// DNS mode delivers one recipient at a time. MAIL FROM is held back, and for
					// every other envelope line the MX hosts are tried in order on port 25,
					// without authentication or TLS. Each connection sends MAIL FROM, that
					// recipient line and the body. MAIL FROM must precede the recipient lines to
					// be included.
					if (	this.m_bDNSMode == true)
					{

						string strMailFrom = null;
	
						long nDataPos = br.BaseStream.Position;
	
						foreach (string strResult in results)
						{
							// Process MAIL FROM and store it in strMailFrom to be send subsequently
							// along with RCPT TO commands.

							if (strResult.IndexOf("MAIL FROM:") == 0)
								strMailFrom = strResult;
							else
							{
								DnsLookup objResolver = new DnsLookup();
								// The whole envelope line, CRLF included, is handed to the
								// resolver as it stands.
								string [] arrMxHosts = objResolver.LookupMxRecord (m_objDNSServer, strResult);

                                if (arrMxHosts.Length > 0)
								{
									for (int i = 0; i < arrMxHosts.Length; i++)
									{
										if (ConnectSmtp(strPath, strHelo, arrMxHosts[i], 25, null, null, 0, nTimeout, ref objCtx))
										{
											if (strMailFrom != null)
												SocketSend(objCtx, strMailFrom, true);

											SocketSend(objCtx, strResult, true);	
											this.SendDATAandBeyond(br, objCtx);
											break;
										}
										else 
										{
											// QM_FAILURE is returned only when the last MX host
											// also fails, and that result leads to a retry.
											if (i == arrMxHosts.Length - 1)
												return QueueError.QM_FAILURE;
											else
												continue; // couldn't connect, try another
										}
									}
									// Rewinds to the body start so the next recipient's connection
									// can send the body again.
									br.BaseStream.Position = nDataPos;

								}
								else
									throw new QueueException(QueueError.QM_FAILURE, "MX record could not be resolved for " + strResult);
							}
						}
					}
					else
					{

                        // Relay mode: one connection to the configured or overridden host,
                        // replaying every envelope line before the body.
                        if (!ConnectSmtp(strPath, strHelo, strHost, nPort, strUsername, strPassword, nTls, nTimeout, ref objCtx))
							return QueueError.QM_FAILURE;

						foreach (string result in results)
							SocketSend(objCtx, result, true);

						// Send message body
						SendDATAandBeyond(br, objCtx);

					}
					// Logged here because the context now holds the host and last reply that a
					// success line prints.
					LogMessage(QueueError.QM_SUCCESS, null, objCtx);
				}
			}
			catch(Exception e)
			{
				// A QueueException keeps its own code; any other exception becomes QM_SYSTEM and
				// is retried later. In DNS mode, a message whose text starts with '5' after
				// SocketSend's leading '[' is made permanent as QM_ERROR.
				QueueError error = e.GetType() == typeof(QueueException) ? ((QueueException)e).m_nType : QueueError.QM_SYSTEM;

				if (this.m_bDNSMode == true && e.Message.Length > 1 && e.Message.TrimStart('[')[0] == '5')
					error = QueueError.QM_ERROR;

				LogMessage(error, e.Message, objCtx);
				return error;
			}
			finally
			{
				objCtx.Close();
			}

			return QueueError.QM_SUCCESS;
		}

		/// <summary>
		/// Sends DATA, then streams the rest of the file in 2000-byte reads; intermediate blocks do
		/// not wait for a reply. A block ending in QUIT CRLF has those six bytes trimmed and is
		/// sent expecting a reply, and a separate QUIT follows.
		/// </summary>
		void SendDATAandBeyond(BinaryReader br, QueueManagerContext objCtx)
		{
			SocketSend(objCtx, "DATA\r\n", true);
			
			// The 30 spare bytes beyond the 2000-byte read leave room for the tail of up to 19
			// bytes appended below.
			byte[] b = new byte[2000 + 30];
			int bytesRead;
			while ((bytesRead = br.Read(b, 0, 2000)) > 0)
			{
				// Patch for a problem with handling of ".\r\n" when it happens to be
				// at the end of a content block: if only a few characters are left,
				// read them into the current block as well.

				if (br.BaseStream.Length - br.BaseStream.Position < 20)
				{
					// Example: with 2010 bytes left, 2000 are read, then the remaining 10 are
					// appended, giving one 2010-byte block so the end of the file is not split
					// across two blocks.
					int nRead = br.Read (b, bytesRead, (int)(br.BaseStream.Length - br.BaseStream.Position));
					bytesRead += nRead;
				}

				bool bStart = false;

				// the block ends with "QUIT\r\n"
				if (BitConverter.ToUInt32(b, bytesRead - 6) == 0x54495551 && BitConverter.ToUInt16(b, bytesRead - 2) == 0x0A0D)
				{
					// Drops the trailing QUIT CRLF so this block ends just before it; bStart makes
					// the send wait for the server's reply.
					bytesRead -= 6;
					bStart = true;
				}

				SocketSend(objCtx, b, bytesRead, bStart);
			}

			SocketSend(objCtx, "QUIT\r\n", true);
		}

		/// <summary>
		/// Opens the SMTP session, logging and returning false on any connect, TLS or greeting
		/// failure. Comma-separated hosts are tried in order until one connects. Port 465 with TLS
		/// uses implicit TLS; other ports with TLS use STARTTLS after EHLO/HELO. An authentication
		/// error whose reply starts with 4 or 5 is ignored and the send continues.
		/// </summary>
		bool ConnectSmtp(string strPath, string strHelo, string strHost, 
			int nPort, string strUsername, string strPassword, int nTls, int nTimeout, ref QueueManagerContext objCtx)
		{
			if (strHost == null)
			{
				LogMessage(QueueError.QM_FAILURE, "SMTP Host not specified.", objCtx);
				return false;
			}

            // Everything is now TLS capable. It just depends how do we connect :-)
            // We'll connect plain TCP and them upgrade to TLS if requested.
            // Initialize TLS reference
            objCtx.Close();
            // A fresh TcpClient with no TLS layer, so SocketSend uses plain TCP until TLS is set
            // up.
            objCtx.m_tcp = new TcpClient();
            objCtx.m_tls = null;

			string [] strHosts = strHost.Split(new char [] {','});
			int nHost;

			for (nHost = 0; nHost < strHosts.Length; nHost++)
			{
				try
				{
					objCtx.m_tcp.Connect(strHosts[nHost].Trim(), nPort);
					objCtx.m_host = strHosts[nHost].Trim();

					if (nTimeout > 0)
					{
						int nSendTimeout = nTimeout;
						int nReceiveTimeout = nTimeout;

						// Large values pack two timeouts: millions give the receive seconds and
						// the thousands part gives the send seconds. Example: a configured Timeout
						// of 30060 is stored as 30060000, giving send 1000*(30060%1000) = 60000 ms
						// and receive 1000*30 = 30000 ms. Smaller values set both to the same
						// milliseconds.
						if (nTimeout > 1000000)
						{
							nSendTimeout = 1000 * ((nTimeout / 1000) % 1000);
							nReceiveTimeout = 1000 * ((nTimeout / 1000000));
						}

						objCtx.Sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, nSendTimeout);
						objCtx.Sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, nReceiveTimeout);
					}
				} 
			    catch (Exception e1) 
				{
					// If there's another host try it, otherwise report failure
					if (nHost == strHosts.Length-1)
					{
						LogMessage(QueueError.QM_FAILURE, "SMTP error connecting to " + 
							string.Format("{0} on Port {1}: ", strHost, nPort) + e1.Message, objCtx);
						return false;
					}
					else 
						continue;
				}


				break;
			}

            // Upgrade to TLS if required
            try
            {
                // Implicit TLS: the handshake happens before any SMTP text. If it did not already
                // read the greeting, an empty send reads it.
                if (nTls > 0 && nPort == 465)
                {
                    objCtx.m_tls = new Evneno.Email.TlsManager();
                    objCtx.m_tls.SetSocket(objCtx.Sock);
                    objCtx.m_tls.m_strHost = objCtx.m_host;

                    // Default is 1.2
                    objCtx.m_tls.SetTlsVersion (nTls == 1 ? Evneno.Email.TlsManager.TLS_VERSION_1_0 : Evneno.Email.TlsManager.TLS_VERSION_1_2);
                    TraceWrite(string.Format("TLS Version set to 0x{0:X}",
						nTls == 1 ? Evneno.Email.TlsManager.TLS_VERSION_1_0 : Evneno.Email.TlsManager.TLS_VERSION_1_2), 
						DEBUG_FLAG_TLS);

                    if (objCtx.m_tls.DoHandshake() == false)
                        throw new QueueException(QueueError.QM_FAILURE, objCtx.m_tls.m_bstrError);

					TraceWrite(string.Format("Cipher suite set to {0:X04}", objCtx.m_tls.m_nCipherSuite), DEBUG_FLAG_TLS);

					if (objCtx.m_tls.m_bSMTPGreetingReceived == false)
						SocketSend(objCtx, "", true);

				}

				// Plain and STARTTLS sessions read the greeting with an empty send, which
				// transmits nothing but waits for the reply.
				if (nTls == 0 || nPort != 465)
					SocketSend(objCtx, "", true);

				// Issue EHLO/HELO and STARTTLS command
				SocketSend(objCtx, strHelo + "\r\n", true);

                // STARTTLS path: after the server accepts STARTTLS, the TLS layer is attached to
                // the same socket, so later commands go through it.
                if (nTls > 0 && nPort != 465)
                {
                    SocketSend(objCtx, "STARTTLS\r\n", true);

                    objCtx.m_tls = new Evneno.Email.TlsManager();
                    objCtx.m_tls.SetSocket(objCtx.Sock);
                    objCtx.m_tls.m_strHost = objCtx.m_host;

                    // Default is 1.2
                    objCtx.m_tls.SetTlsVersion(nTls == 1 ? Evneno.Email.TlsManager.TLS_VERSION_1_0 : Evneno.Email.TlsManager.TLS_VERSION_1_2);
                    TraceWrite(string.Format("TLS Version set to 0x{0:X}",
						nTls == 1 ? Evneno.Email.TlsManager.TLS_VERSION_1_0 : Evneno.Email.TlsManager.TLS_VERSION_1_2),
						DEBUG_FLAG_TLS);

                    if (objCtx.m_tls.DoHandshake() == false)
                        throw new QueueException(QueueError.QM_FAILURE, objCtx.m_tls.m_bstrError);

                    TraceWrite(string.Format("Cipher suite set to {0:X04}", objCtx.m_tls.m_nCipherSuite), DEBUG_FLAG_TLS);

                    // We must issue EHLO/HELO once again after STARTTLS as per SSMTP RFC (RFC3207).
                    SocketSend(objCtx, strHelo + "\r\n", true);
                }

			}
			catch (Exception e)
			{
				LogMessage(QueueError.QM_FAILURE, e.Message, objCtx);
				return false;
			}

			// Authenticates only when a username is set. An [OAUTH]-prefixed password uses
			// XOAUTH2; otherwise AUTH LOGIN sends the username and password as separate base64
			// lines.
			if (strUsername != null && strUsername.Length > 0)
			{
				string strSecret = null;
				try
				{
					// Support OAUTH 2.0, if it's configured for XAUTH just
					// prepend password with string [OAUTH]
					if (strPassword != null && strPassword.Length > 7 && strPassword.Substring(0, 7).Equals("[OAUTH]", StringComparison.InvariantCultureIgnoreCase))
					{
						string strAuthString = string.Format("user={0}\u0001auth=Bearer {1}\u0001\u0001", strUsername, strPassword.Substring(7));

						strSecret = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(strAuthString));
						string strCommand = "AUTH XOAUTH2 " + strSecret + "\r\n";

						SocketSend(objCtx, strCommand, true);
					}
					else
					{
						SocketSend(objCtx, "AUTH LOGIN\r\n", true);

						string str = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(strUsername));
						SocketSend(objCtx, str + "\r\n", true);

						str = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(strPassword));
						strSecret = str;
						SocketSend(objCtx, str + "\r\n", true);
					}
				}
				catch (Exception e)
				{
					// The base64 secret is masked in the logged text because SocketSend quotes the
					// failing command in its exception message.
					string strError = (strSecret != null && strSecret.Length > 0) ? e.Message.Replace(strSecret, "***") : e.Message;
					if (e.Message.TrimStart('[')[0] != '4' && e.Message.TrimStart('[')[0] != '5')
					{
						LogMessage(QueueError.QM_FAILURE, strError, objCtx);
						return false;
					}
					// treat as success and continue
				}
			}

			return true;
		}	

		/// <summary>
		/// Sends through TLS when present, otherwise through the raw socket. With bExpectReply on a
		/// raw socket, it collects reply chunks into a 5000-byte buffer until
		/// TlsManager.EntireReplyReceived accepts them. A 4xx or 5xx reply throws "[reply] in
		/// response to the command [command]"; callers test the first digit after '['.
		/// </summary>
		void SocketSend(QueueManagerContext objCtx, byte[] buffer, int nSize, bool bExpectReply)
		{
            if (objCtx.m_tls == null)
            {
                // A zero-length send is skipped, so an empty string only waits for a reply, as
                // when reading greetings.
                if (nSize > 0)
                    objCtx.Sock.Send(buffer, nSize, SocketFlags.None);
            }
            else
            {
                if (objCtx.m_tls.SocketSend(buffer, 0, nSize, bExpectReply) != true)
                    throw new QueueException(QueueError.QM_FAILURE, objCtx.m_tls.m_bstrError);
            }
			
			if (bExpectReply && objCtx.m_tls == null)
			{
				byte [] szResponse = new byte[5000];
				int buflen = 0;

				do
				{
					byte[] buf = new byte[2048];
					int n = objCtx.Sock.Receive(buf);

					if (n == 0)
						throw new Exception("452 Remote connection lost (Socket.Receive returned 0)");

					// Keeps only the latest chunk; the success log line shows it.
					objCtx.m_lastsmtpreply = System.Text.Encoding.UTF8.GetString(buf, 0, n).Trim().Replace("\r\n", " ");

					if (n > 1 && (buf[0] == '5') || (buf[0] == '4')) // code 5xx or 4xx
					{
						for (int i = 0; i < buf.Length; i++)
							if (buf[i] == '\r' || buf[i] == '\n')
								buf[i] = 0x20;

						throw new Exception("[" + System.Text.Encoding.UTF8.GetString(buf, 0, n).Trim() + "] in response to the command [" + System.Text.Encoding.UTF8.GetString(buffer).Trim() + "]");
					}


					// On overflow the wait ends without the full reply, and only a trace records
					// it.
					if (buflen + n >= szResponse.Length)
					{
						TraceWrite("Receive buffer overflow.", DEBUG_FLAG_BUFFEROVERFLOW);
						return;
					}

					Array.Copy(buf, 0, szResponse, buflen, n);

					buflen = buflen + n;
				}
				while (!Evneno.Email.TlsManager.EntireReplyReceived(szResponse));
			}
		}

        /// <summary>
        /// Encodes the text as UTF-8 and sends it through the byte overload.
        /// </summary>
        void SocketSend(QueueManagerContext objCtx, string str, bool bExpectReply)
		{
			byte [] bytes = System.Text.Encoding.UTF8.GetBytes(str);
			SocketSend (objCtx, bytes, bytes.Length, bExpectReply);
		}

		/// <summary>
		/// For QM_ERROR and QM_FAILURE it flags the worker's status slot, which requires a non-null
		/// context. It then appends one timestamped line to the Log folder file chosen by
		/// m_strLogType. QM_SUCCESS is skipped when only errors are logged, and QM_SUCCESSPOP3 is
		/// written as SUCCESS only when LogPOP3 is on. Write failures go to the Windows event log.
		/// </summary>
		void LogMessage(QueueError error, string strMsg, QueueManagerContext objCtx)
		{
			if (error == QueueError.QM_ERROR || error == QueueError.QM_FAILURE)
			{
				if (objCtx.m_id < MAX_THREADS)
					SetStatus(objCtx.m_id, error == QueueError.QM_ERROR ? STATUS_THREAD_ERROR : STATUS_THREAD_FAILED);
			}

			if (error == QueueError.QM_SUCCESS && m_bLogOnlyErrors == true)
				return;

			if (error == QueueError.QM_SUCCESSPOP3)
			{
				if (m_bLogPOP3	 == false)
					return;
				error = QueueError.QM_SUCCESS;
			}

			lock(m_objLogLock)
			{
				string strPath = null;

                switch (m_strLogType)
                {
                    case "Hourly":
                        strPath = string.Format("EmailAgent{0:yyyy-MM-dd-HH}.log", System.DateTime.Now);
                        break;
                    case "Daily":
                        strPath = string.Format("EmailAgent{0:yyyy-MM-dd}.log", System.DateTime.Now);
                        break;
                    case "Weekly":
                        DateTime dt = System.DateTime.Now;
                        DateTime d1 = new DateTime(dt.Year, 1, 1);
                        // Week number is the count of whole 7-day spans since 1 January, plus one.
                        // Example: 40.5 days into the year gives 40.5/7 + 1 = 6.78, truncated to
                        // 6. It is printed as two digits after the year and current month.
                        int nWeek = (int)(((System.DateTime.Now.ToOADate() - d1.ToOADate()) / 7.0) + 1);

                        strPath = string.Format("EmailAgent{0:yyyy-MM}-{1:d02}.log", System.DateTime.Now, nWeek);
                        break;
                    case "Monthly":
                        strPath = string.Format("EmailAgent{0:yyyy-MM}.log", System.DateTime.Now);
                        break;
                    case "Unlimited":
                        strPath = "EmailAgent.log";
                        break;
                }

                // The Log folder under the queue path is created by CreateSubfolders when
                // QueuePath is set.
                string strFullPath = m_strQueuePath + "Log\\" + strPath;
				FileStream fs = null;

				try
				{
					if (File.Exists(strFullPath))
					{
						// Opened for append with other readers allowed; the lock above keeps this
						// manager's threads from interleaving lines.
						fs = new FileStream(strFullPath, FileMode.Open, FileAccess.Write, FileShare.Read);
						fs.Position = fs.Length;
					}
					else 
						fs = new FileStream(strFullPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
	
					StringBuilder sb = new StringBuilder(string.Format("{0:yyyy/MM/dd HH:mm:ss.fff}" , System.DateTime.Now));
	
					if (objCtx != null)
					{
						if (objCtx.m_filename != null)
							sb.Append(" File:" + objCtx.m_filename);

						if (objCtx.m_from != null)
							sb.Append(" From:" + objCtx.m_from);
	
						if (objCtx.m_to != null)
							sb.Append(" To:" + objCtx.m_to);

						// Enum names drop their first three characters, the QM_ prefix.
						sb.Append(" " + error.ToString().Substring(3) + ": ");

						// QueueManagerContext is now also used for Logging purposes, so it 
						// has to be initialized in every QM_SUCCESS condition.
						if (error == QueueError.QM_SUCCESS)
							sb.Append(string.Format("Sending to {0}: {1}", objCtx.m_host, objCtx.m_lastsmtpreply));
					}
					else
						sb.Append(" " + error.ToString().Substring(3) + ": ");
	
					if (strMsg != null)
						sb.Append(strMsg.Trim().Replace("\r\n", " "));
	
					byte [] bArray = System.Text.Encoding.UTF8.GetBytes(sb.ToString() + "\r\n");
					fs.Write(bArray, 0, bArray.Length);

					TraceWrite(sb.ToString(), DEBUG_FLAG_INTERNAL_LOG);
				}
				catch (Exception e)
				{
					WriteToEventLog("Error opening, or writing to, the EmailAgent.NET log: " + e.Message);
				}
				finally
				{
					if (fs != null)
					{
						fs.Close();
						fs.Dispose();
					}
				}
			}
		}

		/// <summary>
		/// Creates the event source under Application on first use. If that or the write fails, the
		/// error is only traced.
		/// </summary>
		void WriteToEventLog(string strError)
		{
			TraceWrite(strError, DEBUG_FLAG_EVENT_LOG);

			try
			{
				if (!EventLog.SourceExists(m_strServiceName))
					EventLog.CreateEventSource(m_strServiceName, "Application");

				EventLog.WriteEntry(m_strServiceName, strError, EventLogEntryType.Error);
			}
			catch(Exception e)
			{
				TraceWrite("Could not write to Event Log, the error was " + e.Message, DEBUG_FLAG_EVENT_LOG_ERROR);
				TraceWrite(strError, DEBUG_FLAG_EVENT_LOG_ERROR);
			}
		}

		/// <summary>
		/// When POP3 is enabled, each pass connects (TLS for port 995 or 99512), lists the mailbox
		/// and handles each message. A message is retrieved, checked for a bounced recipient, saved
		/// to Incoming and logged. It is deleted on the server only after it was saved, so a failed
		/// save leaves it for the next poll. The thread then sleeps for m_nPOP3NextPoll or until
		/// Stop.
		/// </summary>
		void Pop3PollingThread()
		{
			TraceWrite("POP3 thread starts.", DEBUG_FLAG_POP3_THREAD);

			m_nPOP3Status = STATUS_THREAD_IDLE;

			while (Stopping == false)
			{
				if (m_bPOP3)
				{
					m_nPOP3Status = STATUS_THREAD_ACTIVE;
					
					Pop3 objPop3 = null;
					try
					{
						TraceWrite("Connecting to POP3 host " + m_strPOP3Host + " on port " + m_nPOP3Port.ToString() + ".", DEBUG_FLAG_POP3CONNECT);
						
						if (m_nPOP3Port == 995 || m_nPOP3Port == 99512) // secure connection
							objPop3 = new Pop3Ssl();
						else
							objPop3 = new Pop3();
						
						objPop3.Connect(m_strPOP3Host, m_strPOP3Username, m_strPOP3Password, m_nPOP3Port);
						ArrayList list = objPop3.List();
						
						foreach (Pop3.Pop3Message res in list)
						{
							TraceWrite("Retrieving POP3 message " + res.number + ".", DEBUG_FLAG_POP3RETRIEVE);
							
							Pop3.Pop3Message objMsg = objPop3.Retrieve(res);
							
							#region Handle bounced messages
							string sOriginalRecipient = objMsg.FindBouncedEmail();
							#endregion

							string strLog = string.Format("Received message #{0}", objMsg.number);
							
							string strFile = objMsg.Download(m_strQueuePath + "Incoming\\");

							if (strFile != null)
								strLog += " " + strFile;
							else
								LogMessage(QueueError.QM_SYSTEM, "Error downloading POP3 message: " + objMsg.error, null);

							if (sOriginalRecipient != null)
								strLog += " Original-Recipient=" + sOriginalRecipient;

							LogMessage(QueueError.QM_SUCCESSPOP3, strLog, null);
							if (strFile != null)
								objPop3.Delete(objMsg);

							// Stops mid-mailbox on shutdown; QUIT still follows, so the deletions
							// made so far are committed.
							if (Stopping)
								break;
						}
						
						objPop3.Disconnect();
					}
					catch (Exception e)
					{
						LogMessage(QueueError.QM_SYSTEM, "POP3 Error with host " + m_strPOP3Host + ": " + e.Message, null);
					}
					finally
					{
						// Closes the connection even after errors. Without QUIT, messages marked
						// by DELE stay on the server.
						if (objPop3 != null)
							objPop3.Close();
					}

					m_nPOP3Status = STATUS_THREAD_IDLE;
				}
			
				m_objPop3Event.WaitOne(m_nPOP3NextPoll, false);
			}

			TraceWrite("POP3 thread ends.", DEBUG_FLAG_POP3_THREAD);

			m_nPOP3Status = STATUS_THREAD_DISABLED;
		}

		/// <summary>
		/// Reads the start of the file name as yyyyMMdd, one skipped character, then HHmmss
		/// (characters 0-3, 4-5, 6-7, 9-10, 11-12, 13-14). Returns true when now is past that
		/// moment plus m_nCancelAfter seconds. Names shorter than 17 characters or not parseable
		/// count as expired, so such files go straight to Failed on their first failed send.
		/// </summary>
		bool IsTimeToCancel(string strFilename)
		{
			if (strFilename == null || strFilename.Length < 17)
				return true;
	
			try
			{
				int nYear = int.Parse(strFilename.Substring(0, 4));
				int nMonth = int.Parse(strFilename.Substring(4, 2));
				int nDay = int.Parse(strFilename.Substring(6, 2));
				int nHour = int.Parse(strFilename.Substring(9, 2));
				int nMinute = int.Parse(strFilename.Substring(11, 2));
				int nSecond = int.Parse(strFilename.Substring(13, 2));
	
				DateTime dtOrig = new DateTime(nYear, nMonth, nDay, nHour, nMinute, nSecond);
				TimeSpan ts = new TimeSpan(0, 0, m_nCancelAfter);
	
				if (DateTime.Now > dtOrig + ts)
					return true;
			}
			catch (Exception)
			{
				return true;
			}
	
			return false;
		}

		/// <summary>
		/// Keeps only the bits of nFlag that m_nDebugFlags enables, and prints that masked value as
		/// four hex digits with the queue name.
		/// </summary>
		void TraceWrite(string strMessage, UInt16 nFlag)
		{
			if ((nFlag &= (ushort)m_nDebugFlags) == 0)
				return;

            Trace.Write("EmailAgent.NET [" + nFlag.ToString("x04") + "] [" + m_strQueueName + "]: " + strMessage);
		}

		/// <summary>
		/// Read under the lock so every thread sees the value that Stop writes.
		/// </summary>
		public bool Stopping
		{
			get
			{
				bool b;
				lock (m_objStopLock)
				{
					b = m_bStopping;
				}
				return b;
			}
		}

		/// <summary>
		/// Sets the flag, then signals both events so the poll and POP3 threads wake at once.
		/// Workers wake when the poll thread ends and pulses the queue monitor.
		/// </summary>
		public void Stop()
		{
			lock (m_objStopLock)
			{
				m_bStopping = true;
			}

			m_objPollEvent.Set();
			m_objPop3Event.Set();
		}

		/// <summary>
		/// True before Start, and once the current waiter thread, which joins all the others, has
		/// ended.
		/// </summary>
		public bool IsStopped()
		{
			if (m_objWaiterThread == null)
				return true;
			return ! (m_objWaiterThread.IsAlive);
		}

		public int CancelAfter {
			get { return m_nCancelAfter; }
			set { m_nCancelAfter = value; }
		}


		public string Name
		{
			get
			{
				return m_strName;
			}
		}
		#endregion

		#region Status Related Methods
		/// <summary>
		/// Byte 0 is the POP3 state, with 0x80 added while stopping. One byte per worker slot
		/// follows, up to the larger of the highest non-disabled slot and m_nThreadCount. Returns
		/// null when every slot is disabled and the POP3 thread is disabled. Outcome bits are
		/// cleared after each call, so a call reports only outcomes since the previous call.
		/// </summary>
		public byte[] GetThreadStatus()
		{
			int nActiveThreads = GetActiveThreads();


			if (nActiveThreads == 0 && m_nPOP3Status == STATUS_THREAD_DISABLED) // if EmailAgent is stopping or something like that
				return null;

			int nRet = nActiveThreads > m_nThreadCount ? nActiveThreads : m_nThreadCount;

			byte[] arr;

			arr = new byte[nRet + 1];

			arr[0] = m_nPOP3Status; 

			if (m_bStopping)
				arr[0] |= 0x80; // Thread no longer accept requests

			for (int i = 0; i < nRet; i++)
				arr[i + 1] = m_arrStatus[i];

			// Reset status for next call
			for (int i = 0; i < MAX_THREADS; i++)
					m_arrStatus[i] &= 0x0F; // clear everything except thread flags

			return arr;

		}

		/// <summary>
		/// Scans from the top for the highest slot whose DISABLED bit is clear and returns its
		/// index plus one, or 0 when all slots are disabled.
		/// </summary>
		int GetActiveThreads()
		{
			for (int i = MAX_THREADS-1; i >= 0; i--)
				if ((m_arrStatus[i] & STATUS_THREAD_DISABLED) == 0)
					return i + 1;

			return 0;
		}

		#endregion
		
		#region Configuration Managemenr Methods
		/// <summary>
		/// Reads the .config file next to the executing assembly. Each child element of
		/// /configuration/Queues names a queue: a manager with that name is updated in place,
		/// otherwise a new one is added to MgrList. Every add element with key and value goes to
		/// SetConfigProperty in document order. New managers start only after all their keys are
		/// applied, and any exception ends the load with an event log entry.
		/// </summary>
		internal static void LoadConfigurations(List<QueueManager> MgrList)
		{
			string strConfigPath = Assembly.GetExecutingAssembly().Location + ".config";

			XmlDocument objDoc = new XmlDocument();
			QueueManager objMgr = null;
	
			try
			{
				objDoc.Load(strConfigPath);
	
				// Select the Context node list;
				XmlNode ndQueues = objDoc.DocumentElement.SelectSingleNode("/configuration/Queues");

                if (ndQueues == null)
                    throw new Exception("The node <configuration><Queues> not found.");

				foreach (XmlNode ndQueue in ndQueues.ChildNodes)
				{
					string strName = ndQueue.Name;
	
					// Create / get QueueManager for ndQueue
					objMgr = null;
					bool bNewQueue = false;

					foreach (QueueManager mgr in MgrList)
					{
						if (mgr.m_strName == strName)
						{
							objMgr = mgr;
							break;
						}
					}
	
					if (objMgr == null)
					{
						objMgr = new QueueManager(strName);
						MgrList.Add(objMgr);
						bNewQueue = true;
					}
				

					// Walk the child nodes of ndQueue
					foreach(XmlNode ndConfig in ndQueue.ChildNodes)
					{
						// Verify it's an "add"

						if (ndConfig.Name != "add")
							continue;
						
						// Verify it has key and value attributes
						if (ndConfig.Attributes["key"] == null || 
							ndConfig.Attributes["value"] == null)
							continue;
						
						//  Store in QueueManager instance
						string strKey = ndConfig.Attributes["key"].InnerText;
						string strVal = ndConfig.Attributes["value"].InnerText;

						if (strKey != null && strKey.Length > 0)
							objMgr.SetConfigProperty(strKey, strVal, bNewQueue);
					}
				
					if (bNewQueue)
						objMgr.Start();
				}
			}	
			catch (Exception e)
			{
				(objMgr ?? new QueueManager(null)).WriteToEventLog("Error reading configuration file: " + e.Message);
			}
		}

		/// <summary>
		/// Creates the Sent, Failed, Incoming and Log folders that the workers, POP3 thread and
		/// logger write into. Failures go straight to the event log.
		/// </summary>
		void CreateSubfolders()
		{
			try
			{
				Directory.CreateDirectory(m_strQueuePath + "Sent");
				Directory.CreateDirectory(m_strQueuePath + "Failed");
				Directory.CreateDirectory(m_strQueuePath + "Incoming");
				Directory.CreateDirectory(m_strQueuePath + "Log");
			}
			catch (Exception e)
			{
				if (!EventLog.SourceExists(m_strServiceName))
					EventLog.CreateEventSource(m_strServiceName, "Application");
				EventLog.WriteEntry(m_strServiceName, "Error creating a message queue subfolder: " + e, 
					EventLogEntryType.Error);
			}
		}

		/// <summary>
		/// Applies one key; unknown keys are ignored. Numeric keys use TryParse, so unparsable text
		/// stores 0 before any unit scaling. Flags compare exact text: DoNotMove=False enables
		/// moving to Sent, LogAll=False limits logging to errors, and DNS, POP3 and LogPOP3 need
		/// "True".
		/// </summary>
		void SetConfigProperty(string strKey, string strVal, bool bNewQueue)
		{
			switch (strKey)
			{
				case "QueuePath":
					m_strQueuePath = strVal;
					
					// Appends a backslash so later code can join names directly. An empty value
					// makes the index here throw, and LoadConfigurations catches it.
					if (m_strQueuePath[m_strQueuePath.Length - 1] != '\\')
						m_strQueuePath += "\\";

					CreateSubfolders();
					break;
				case "Sessions":
				{
					// Example: "abc" fails TryParse and leaves 0, which is raised to 1; "500" is
					// capped at 256. On a running queue a higher count starts extra workers, while
					// an equal or lower count only sets m_nThreadCount so surplus workers retire.
					int nCount = m_nThreadCount; // switch from master thread to process thread

					int.TryParse(strVal, out nCount);

					if (nCount < 1)
						nCount = 1;
					if (nCount > MAX_THREADS)
						nCount = MAX_THREADS;
	
					if (!bNewQueue && nCount > m_nThreadCount)			
						AddMoreThreads(nCount - m_nThreadCount);
					else
						m_nThreadCount = nCount;

				}
				break;
				case "RepeatAfter":
					int.TryParse(strVal, out m_nWaitTillNextAttempt);
					m_nWaitTillNextAttempt *= 60;
					break;
				case "PollQueue":
					int.TryParse(strVal, out m_nNextPollingIfEmpty);
					m_nNextPollingIfEmpty *= 1000;
					break;
				case "CancelSending":
					int.TryParse(strVal, out m_nCancelAfter);
					m_nCancelAfter *= 60;
					break;
				case "Timeout":
					int.TryParse(strVal, out m_nTimeout);
					m_nTimeout *= 1000;
					break;
				case "DoNotMove":
					m_bMoveToSent = (strVal == "False");
					break;
	
				case "SMTPHost":
					m_strHost = strVal;
					break;
				case "SMTPPort":
					int.TryParse(strVal, out  m_nPort);
					break;
				// "True" or "1" selects TLS 1.0, "2" selects TLS 1.2, and anything else means
				// plain.
				case "TLS":
					if (strVal == "True" || strVal == "1")
						m_nTls = 1;
					else if (strVal == "2")
						m_nTls = 2;
					else
						m_nTls = 0;													
					break;
				case "SMTPUsername":
					m_strUsername = strVal;
					break;
				case "SMTPPassword":
					m_strPassword = DecodePassword (strVal);
					break;
	
				case "DNS":
					m_bDNSMode = (strVal == "True");
					break;
				case "POP3":
					m_bPOP3 = (strVal == "True");
					break;
				case "POP3Host":
					m_strPOP3Host = strVal;
					break;
				case "POP3Port":
					int.TryParse(strVal, out m_nPOP3Port);
					break;
				case "POP3Username":
					m_strPOP3Username = strVal;
					break;
				case "POP3Password":
					m_strPOP3Password = DecodePassword(strVal);
					break;
				case "POP3Poll":
					int.TryParse(strVal, out m_nPOP3NextPoll);
					m_nPOP3NextPoll *= 60000;
					break;
				case "LogAll":
					m_bLogOnlyErrors = (strVal == "False");
					break;
				case "LogPOP3":
					m_bLogPOP3 = (strVal == "True");
					break;
				case "Log":
					m_strLogType = strVal;
					break;
				case "DebugFlags":
					uint.TryParse(strVal, System.Globalization.NumberStyles.HexNumber, null, out m_nDebugFlags);
					break;
				case "QueueName":
					m_strQueueName = strVal; 
					break;
			}
		}

		/// <summary>
		/// Base64-decodes the value, XORs each byte with rnd (restarting after every 32 bytes) and
		/// reads the result as UTF-8. Invalid base64 throws out to LoadConfigurations.
		/// </summary>
		string DecodePassword(string strValue)
		{
			{
				byte[] baPassword = Convert.FromBase64String(strValue);

				int j = 0;
				for (int i=0; i<baPassword.Length; i++)
				{
					baPassword[i] ^= rnd[j];
					j = (j + 1) % rnd.Length;
				}

				return System.Text.Encoding.UTF8.GetString (baPassword, 0, baPassword.Length);
			}

		}
		#endregion
	}


}
