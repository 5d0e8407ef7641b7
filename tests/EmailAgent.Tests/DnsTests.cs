using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Evneno.EmailAgent;
using Xunit;

namespace EmailAgent.Tests
{
	public class DnsTests
	{
		// An MX answer whose owner name points at the question's name
		static void AddAnswer(List<byte> arrReply, int nPreference, params byte[] arrName)
		{
			// A name pointer to offset 12, where the question's name starts, then type 15 (MX),
			// class 1, TTL 3600 and a data length of the name plus two preference bytes. The
			// preference must fit in one byte.
			arrReply.AddRange(new byte[] { 0xC0, 12, 0, 15, 0, 1, 0, 0, 0x0E, 0x10, 0, (byte)(arrName.Length + 2), 0, (byte)nPreference });
			arrReply.AddRange(arrName);
		}

		[Fact]
		public void LooksUpMxHostsByPreferenceAndRejectsMalformedAddressesAndFailedReplies()
		{
			IPAddress objDns = IPAddress.Parse("127.0.0.153");
			using (UdpClient objServer = new UdpClient(new IPEndPoint(objDns, 53)))
			{
				// The first query gets the answer, the second a server failure, the third a reply to another query ID
				Thread objResponder = new Thread(() =>
				{
					for (int nQuery = 0; nQuery < 3; nQuery++)
					{
						IPEndPoint objFrom = null;
						List<byte> arrReply = new List<byte>(objServer.Receive(ref objFrom));
						// The query comes back as the reply. 0x81 sets the response and
						// recursion-desired bits, and 0x80 or 0x82 sets recursion-available with
						// response code 0 or 2.
						arrReply[2] = 0x81;
						arrReply[3] = (byte)(nQuery == 1 ? 0x82 : 0x80);
						arrReply[1] ^= (byte)(nQuery == 2 ? 1 : 0);
						if (nQuery == 0)
						{
							// Answer count 3. The mx2 and mx1 names end in a pointer to the
							// question's name, while mail.net ends in the root label.
							arrReply[7] = 3;
							AddAnswer(arrReply, 20, 3, (byte)'m', (byte)'x', (byte)'2', 0xC0, 12);
							AddAnswer(arrReply, 10, 3, (byte)'m', (byte)'x', (byte)'1', 0xC0, 12);
							AddAnswer(arrReply, 30, 4, (byte)'m', (byte)'a', (byte)'i', (byte)'l', 3, (byte)'n', (byte)'e', (byte)'t', 0);
						}
						objServer.Send(arrReply.ToArray(), arrReply.Count, objFrom);
					}
				});
				objResponder.Start();
				string[] arrHosts = new DnsLookup().LookupMxRecord(objDns, "RCPT TO:<bob@example.test>\r\n");
				Assert.Equal(new[] { "mx1.example.test", "mx2.example.test", "mail.net" }, arrHosts);
				for (int i = 0; i < 2; i++)
					Assert.Equal(QueueError.QM_FAILURE, Assert.Throws<QueueException>(() => new DnsLookup().LookupMxRecord(objDns, "RCPT TO:<bob@example.test>\r\n")).m_nType);
			}

			foreach (string strAddress in new[] { "RCPT TO:bob@example.test", "RCPT TO:<bob>", "RCPT TO:<bob@localhost>" })
				Assert.Equal(QueueError.QM_ERROR, Assert.Throws<QueueException>(() => new DnsLookup().LookupMxRecord(objDns, strAddress)).m_nType);
		}
	}
}
