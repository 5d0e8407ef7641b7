using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace Evneno.EmailAgent
{
	/// <summary>
	/// Orders records by ascending preference, so lower values sort first; comparing with a
	/// non-DnsRecord throws InvalidCastException.
	/// </summary>
	internal class DnsRecord: IComparable
	{
		public String m_strDns;
		public int m_nPreference;

		public DnsRecord( String DNS, int Pref )
		{
			m_strDns = DNS;
			m_nPreference = Pref;
		}

		public int CompareTo( object obj )
		{
			if( m_nPreference == ( (DnsRecord)obj ).m_nPreference )
				return 0;
			else if( m_nPreference <= ( (DnsRecord)obj ).m_nPreference )
				return -1;
			return 1;
		}
	}

	/// <summary>
	/// Sends one MX query over UDP and parses the reply; every lookup overwrites the result, error
	/// and flag fields of this instance.
	/// </summary>
	internal class DnsLookup
	{
		private const int m_nDnsPort = 53;
		int m_nTimeout = 2000;
		private    IPAddress[] m_arrDnsServers;
		private    IPAddress m_dnsAddress;
		private    String m_strError;

		private String[] m_arrResults;
		private static RandomNumberGenerator m_objRandom = RandomNumberGenerator.Create();

		/// <summary>
		///		Set when a return code from DNS server was received	
		/// Returns 0 for a successful response.
		///  1   Format error - The name server was unable to interpret the query.
		///  2  Server failure - The name server was unable to process this query due to a problem with the name server.
		///  3  Name Error  Meaningful only for responses from an authoritative name server, this code signifies that the domain name referenced in the query does not exist.
		///  4  Not Implemented - The name server does not support the requested kind of query.
		///  5  Refused - The name server refuses to perform the specified operation for policy reasons.  For example, a name server may not wish to provide the information to the particular requester, or a name server may not wish to perform a particular operation (e.g., zone transfer) for particular data.
		///  6-15                                  Reserved for future use.
		/// </summary>
		private    ushort m_nReturnCode;
		private    bool m_bAuthoritativeAnswer;
		private bool m_bRecursionAvailable;
		private bool m_bTruncated;

		public DnsLookup()
		{
			ObtainDnsServers();
		}

		/// <summary>
		/// Expects "&lt;user@host&gt;" where host has at least one dot. A null dnsAddress means try
		/// the discovered servers in order. Returns exchange names by preference, empty when there
		/// are none.
		/// </summary>
		public String[] LookupMxRecord( IPAddress dnsAddress, String strEmail )
		{
			if( strEmail == null )
				throw new QueueException( QueueError.QM_ERROR, "Lookup MX Record Error: Email is invalid." );

			if( dnsAddress == null && ( m_arrDnsServers == null || m_arrDnsServers.Length == 0 ) )
				throw new QueueException( QueueError.QM_ERROR, "Lookup MX Record Error: No DNS servers found." );

			m_dnsAddress = dnsAddress;

			int nStart = strEmail.IndexOf( '<' );
			if( nStart == -1 )
				throw new QueueException( QueueError.QM_ERROR, "Lookup MX Record Error: Invalid email." );

			int nEnd = strEmail.IndexOf( '>', nStart + 1 );
			if( nEnd == -1 )
				throw new QueueException( QueueError.QM_ERROR, "Lookup MX Record Error: Invalid Email." );

			String email = strEmail.Substring( nStart + 1, nEnd - nStart - 1 );

			int nAt = email.IndexOf( '@' );
			if( nAt == -1 )
				throw new QueueException( QueueError.QM_ERROR, "Lookup MX Record Error: Invalid email format." );

			String strHost = email.Substring( nAt + 1 );

			String[] arrDelimited = strHost.Split( '.' );
			if( arrDelimited.Length < 2 )
				throw new QueueException( QueueError.QM_ERROR, "Lookup MX Record Error: Invalid Email format." );

			byte[] message = new byte[ 512 ];
			int i = 0;

			// Query ID; SendSocket accepts a reply only when its first two bytes match.
			m_objRandom.GetBytes( message, 0, 2 );	// random query ID
			i += 2;
			// Flags byte 0x01 sets recursion desired; the next flags byte stays zero.
			message[ i++ ] = 1;	//rd =1
			message[ i++ ] = 0;
			// Question count = 1, big-endian.
			message[ i++ ] = 0;
			message[ i++ ] = 1;

			// Answer, authority and additional counts are all zero.
			for( int m = 0; m < 6; m++ )
				message[ i++ ] = 0;

			// Each label is a length byte followed by its characters: "mail.example.com" becomes 4
			// mail 7 example 3 com 0.
			foreach( String str in arrDelimited )
			{
				message[ i++ ] = (byte)(str.Length);
				for( int nn = 0; nn < str.Length; nn++ )
					message[ i++ ] = (byte)str[ nn ];
			}

			// Zero-length root label ends the name.
			message[ i++ ] = 0;		// we're at the end
			// QTYPE 15 (MX) and QCLASS 1, both big-endian.
			message[ i++ ] = 0;
			message[ i++ ] = 15;	// the type (MX record)
			message[ i++ ] = 0;
			message[ i++ ] = 1;		// meaning "internet"

			bool bSuccess = false;
			if( dnsAddress != null )
				bSuccess = SendSocket( message, i, dnsAddress );
			else
			{
				// The first server whose reply is processed wins; m_strError keeps only the last
				// failure.
				foreach( IPAddress addr in m_arrDnsServers )
					if( bSuccess = SendSocket( message, i, addr ) )
						break;
			}
			if( !bSuccess )
				throw new QueueException( QueueError.QM_FAILURE, "DNS Lookup error: " + m_strError );
			return m_arrResults;
		}

		//subroutine to send a socket to a dns server and get the response
		//
		// nLen is the length of the total message

		public bool SendSocket( byte[] buffer, int nLen, IPAddress dnsAddress )
		{
			Socket socket = null;

			try
			{
				IPEndPoint endPoint = new IPEndPoint( dnsAddress, m_nDnsPort );
				// IPv4 only, which matches ObtainDnsServers keeping only InterNetwork addresses.
				socket = new Socket( AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp );
				// Milliseconds; on timeout Receive throws, and the catch below reports it.
				socket.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, m_nTimeout );
				socket.Connect( endPoint );	// only the server's replies come in
				socket.Send( buffer, nLen, SocketFlags.None );

				// 512 bytes is the UDP DNS message size; longer replies come back with the
				// truncation flag set.
				byte[] bytes = new byte[ 512 ];
				socket.Receive( bytes );

				// check the response
				if( bytes[ 0 ] == buffer[ 0 ] && bytes[ 1 ] == buffer[ 1 ] )
					return ProcessResponse( bytes );
				// Reached when the ID differs; returning false moves on to the next server.
				m_strError = "The reply does not match the query (DNS address " + dnsAddress + ")";
			}
			catch( Exception x )
			{
				m_strError = x.Message + " (DNS address " + dnsAddress + ")";
				return false;
			}
			finally
			{
				// Runs on every path, including the early return from ProcessResponse.
				if( socket != null )
					socket.Close();
			}
			return false;
		}

		//DNS messages have a fixed header format

		public bool ProcessResponse( byte[] message )
		{
			//see RFC 1035 for byte definitions
			byte b1 = message[ 2 ];
			// Header byte 2 holds AA (0x04) and TC (0x02); byte 3 holds RA (0x80) and RCODE in the
			// low nibble.
			byte b2 = message[ 3 ];  //get the return code
			int nReturnCode = ( b2 & 0X0f );
			// Reserved codes are clamped so m_nReturnCode stays within 0-6.
			if( nReturnCode > 6 )
				nReturnCode = 6;

			m_nReturnCode = (ushort)nReturnCode;

			m_bAuthoritativeAnswer = ( ( b1 & 0X04 ) != 0 );
			m_bTruncated = ( ( b1 & 0X02 ) != 0 );
			m_bRecursionAvailable = ( ( b2 & 0X80 ) != 0 );

			int nQuestions = GetShort( message, 4 );
			int nAnswers = GetShort( message, 6 );
			int nAuthorityRecs = GetShort( message, 8 );
			int nOtherRecs = GetShort( message, 10 );

			// server failure, refusal or a truncated reply without answers: ask the next server
			if( ( nReturnCode != 0 && nReturnCode != 3 ) || ( m_bTruncated && nAnswers == 0 ) )
			{
				// Code 3 (name error) is not handled here: it yields an empty result instead of a
				// retry.
				m_strError = "Return code " + nReturnCode + ( m_bTruncated ? ", truncated reply" : "" );
				return false;
			}

			// Questions start right after the 12-byte header.
			int nPosition = 12;

			// skip the questions
			for( int i = 0; i < nQuestions; i++)
			{
				// Each question is a name followed by 2-byte type and 2-byte class.
				ReadDomain( message, ref nPosition );
				int nType = GetShort( message, nPosition );
				nPosition += 2;
				int nClass = GetShort( message, nPosition );
				nPosition += 2;
			}

			//process the answers. We want only record type 15 (mx)
			List<DnsRecord>	arrResults = new List<DnsRecord>();

			for( int i = 0; i < nAnswers; i++)
			{
				// Answer layout: name, type, class, 4-byte TTL, 2-byte RDLENGTH, then RDATA.
				ReadDomain( message, ref nPosition );
				int nType = GetShort( message, nPosition );
				nPosition += 2;
				int nClass = GetShort( message, nPosition );
				nPosition += 2;
				int nTtl = GetInt( message, nPosition );
				nPosition += 4;
				int nResourceDataLen = GetShort( message, nPosition );
				nPosition += 2;
				// MX RDATA is a 2-byte preference and a name; the position is advanced by reading
				// them, not by RDLENGTH.
				if( nType == 15 )
				{
					//preference index
					int nPreference = GetShort( message, nPosition );
					nPosition += 2;
					String strDomain = ReadDomain( message, ref nPosition );
					arrResults.Add( new DnsRecord( strDomain, nPreference ) );
				}
				else if( nType == 5 )
				{
					// CNAME RDATA is a single name.
					ReadDomain( message, ref nPosition );
				}
				else
					nPosition += nResourceDataLen;
			}

			//sort by preference index
			arrResults.Sort();
			// List.Sort is unstable, so records with equal preference may come out in any order.
			m_arrResults = new String[ arrResults.Count ];
			int nn = 0;
			foreach( DnsRecord data in arrResults )
				m_arrResults[ nn++ ] = data.m_strDns;

			return true;
		}

		/// <summary>
		/// Reads the name at n and leaves n just past it, past both pointer bytes if it is
		/// compressed. Example: 0xC0 0x0C points to offset 12, the question name.
		/// </summary>
		private string ReadDomain( byte[] message, ref int n )
		{
			StringBuilder sb = new StringBuilder();

			int nStart = n;
			int nLen = message[ n++ ];

			while( nLen > 0 )
			{
				// compressed name: follow the pointer
				if( ( nLen & 0xC0 ) == 0xC0 )
				{
					// The top two bits mark a pointer, and the remaining 14 bits are the offset.
					int nPointer = ( ( nLen & 0x3F ) << 8 ) | message[ n++ ];
					// a pointer must refer to a name earlier in the message
					if( nPointer >= nStart )
						throw new FormatException( "Invalid DNS name compression pointer." );
					// Offsets only ever decrease, so following pointers always ends.
					sb.Append( ReadDomain( message, ref nPointer ) );
					return sb.ToString();
				}
				while( nLen > 0 )
				{
					sb.Append( (char)( message[ n++ ] ) );
					nLen--;
				}
				// A dot goes in only when another label or a pointer follows, so the name has no
				// trailing dot.
				if( message[ n ] != 0 )
					sb.Append( '.' );
				nLen = message[ n++ ];
			}
			return sb.ToString();
		}

		/// <summary>
		/// Uses only interfaces that are up and only their IPv4 DNS servers. Duplicates are kept.
		/// With none, m_arrDnsServers stays null and callers must pass an address.
		/// </summary>
		public void ObtainDnsServers()
		{
			List<IPAddress> list = new List<IPAddress>();

			NetworkInterface[] arrNi = NetworkInterface.GetAllNetworkInterfaces();
			if( arrNi == null || arrNi.Length < 1 )
				return;

			foreach( NetworkInterface ni in arrNi )
			{
				if( ni.OperationalStatus == OperationalStatus.Up )
				{
					IPInterfaceProperties prp = ni.GetIPProperties();
					foreach( IPAddress addr in prp.DnsAddresses )
						if( addr.AddressFamily == AddressFamily.InterNetwork )
							list.Add( addr );
				}
			}

			if( list.Count > 0 )
			{
				m_arrDnsServers = new IPAddress[ list.Count ];
				int i = 0;
				foreach( IPAddress addr in list )
					m_arrDnsServers[ i++ ] = addr;
			}
		}

		private static UInt16 GetShort( Byte[] message, int position )
		{
			// Big-endian: bytes 0x00 0x0F give 15.
			return (UInt16)( ( message[ position ] << 8 ) | message[ position + 1 ] );
		}

		private static Int32 GetInt( Byte[] message, int position )
		{
			return ( Int32 )( message[ position ] << 24 | message[ position + 1 ] << 16 | message[ position + 2 ] << 8 | message[ position + 3 ] );
		}

		public void SetTimeout( int Timeout )
		{
			// Milliseconds; it applies from the next SendSocket.
			m_nTimeout = Timeout;
		}
	}
}
