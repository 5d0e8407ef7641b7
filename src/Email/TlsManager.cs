/*
 * Runs the client side of a TLS 1.0 or TLS 1.2 connection over a plain socket and carries
 * SMTP-style numeric replies over it. DoHandshake sends the ClientHello and parses the server's
 * handshake flight. It then sends the key exchange, ChangeCipherSpec and Finished and checks the
 * server's Finished. After that, SocketSend wraps application data into records. Send and Receive
 * hand over to Send12 and Receive12 when the version is 1.2, and all of them share the sequence
 * counters, encryption flags, negotiated suite sizes and derived keys kept in fields. SetSocket,
 * and SetTlsVersion if it is used, must come before DoHandshake, and SocketSend needs a finished
 * handshake.
 */
#region Using directives

using System;
using System.Net.Sockets;
using System.Text;

#endregion

namespace Evneno.Email
{
    /// <summary>
    /// Keeps every piece of per-connection TLS state in fields, including transcript hashes that
    /// only grow, so one instance belongs to one handshake.
    /// </summary>
    internal class TlsManager
    {
        /// <summary>
        /// Receives the message of the last TlsException caught by SocketSend or DoHandshake; those
        /// methods return false and the caller reads the reason from here.
        /// </summary>
        internal string m_bstrError = "";
        /// <summary>
        /// Passed with the collected server certificates to TlsBlob.ValidateCertificate during the
        /// key exchange, so it must be assigned before DoHandshake runs.
        /// </summary>
        internal string m_strHost; // the name or address that the server's certificate must show
        /// <summary>
        /// Two-byte version values written into the ClientHello, every record header and every MAC
        /// or GCM additional data; a received record whose header carries a different value stops
        /// the record walk in Receive and Receive12.
        /// </summary>
        internal static ushort TLS_VERSION_1_0 = 0x0301;
        internal static ushort TLS_VERSION_1_2 = 0x0303;
        /// <summary>
        /// Only the first five certificates of the server chain are stored; further ones are
        /// counted but dropped, and slot 0 is the one used for RSA encryption and for the ECDHE
        /// signature check.
        /// </summary>
        private const int TLS_MAX_CERTS = 5;
        /// <summary>
        /// Size of the scratch buffer for one socket read; records longer than this still arrive
        /// because the receive loops keep appending reads until AreAllEnvelopesLoaded reports a
        /// record boundary.
        /// </summary>
        private const int DEFAULT_BUFLEN = 64000;
        /// <summary>
        /// Suites offered when the version is TLS 1.0, in offer order; DoServerHello copies the
        /// cipher, MAC and three size values of the entry whose code matches the server's choice
        /// into the session fields.
        /// </summary>
        private TlsCipherSpec[] m_arrSupportedCiphers = new TlsCipherSpec[]
        {
            new TlsCipherSpec(0x000A, TlsCipherAlgorithm.TripleDES, TlsMacAlgorithm.SHA, 24, 21, 8),
            new TlsCipherSpec(0x002F, TlsCipherAlgorithm.AES, TlsMacAlgorithm.SHA, 16, 16, 16),
            new TlsCipherSpec(0x0035, TlsCipherAlgorithm.AES, TlsMacAlgorithm.SHA, 32, 32, 16)
        };
        /// <summary>
        /// HMAC is picked in ComputeKeys from the negotiated MAC algorithm and m_fnPRF from the
        /// version, so the record and key code make one call whichever hash is in use.
        /// </summary>
        private delegate TlsBlob HMAC_Delegate(TlsBlob key, TlsBlob message);
        private delegate TlsBlob PRF_Delegate(TlsBlob secret, string szLabel, TlsBlob seed, int dwDesiredLength);
        /// <summary>
        /// Suites offered for TLS 1.2. A code above 0xFF switches the key exchange to ECDHE in
        /// DoServerHello, and codes 0x9C and 0xC02F switch records to AES-GCM. Because some codes
        /// exceed 0x100, AppendExtensions sends the curve and signature extensions.
        /// </summary>
        private TlsCipherSpec[] m_arrSupportedCiphers12 = new TlsCipherSpec[]
        {
            new TlsCipherSpec(0x002F, TlsCipherAlgorithm.AES, TlsMacAlgorithm.SHA, 16, 16, 16),  
            new TlsCipherSpec(0x003D, TlsCipherAlgorithm.AES, TlsMacAlgorithm.SHA256, 32, 32, 16),
            new TlsCipherSpec(0xC027, TlsCipherAlgorithm.AES, TlsMacAlgorithm.SHA256, 16, 16, 16),
            new TlsCipherSpec(0x009C, TlsCipherAlgorithm.AES, TlsMacAlgorithm.SHA256, 16, 16, 4),
            new TlsCipherSpec(0xC02F, TlsCipherAlgorithm.AES, TlsMacAlgorithm.SHA256, 16, 16, 4)
        };
        /// <summary>
        /// Filled by the Certificate message in DoServerHello; the ServerKeyExchange signature
        /// check and RSA premaster encryption read slot 0, and ValidateCertificate receives the
        /// whole array.
        /// </summary>
        private TlsBlob[] m_objServerCerts = new TlsBlob[TLS_MAX_CERTS];
        /// <summary>
        /// Each transcript hash exists twice. The client Finished value must be computed before the
        /// client Finished message is hashed, while the server Finished value must include it. The
        /// first set is closed early, and the _2 set receives the same messages plus the client
        /// Finished.
        /// </summary>
        private TlsHash m_objSHA = new TlsHash(true);
        private TlsHash m_objMD5 = new TlsHash(false);
        private TlsHash m_objSHA_2 = new TlsHash(true);
        private TlsHash m_objMD5_2 = new TlsHash(false);
        /// <summary>
        /// SHA-256 transcript pair for TLS 1.2, fed and split the same way as the MD5 and SHA-1
        /// pairs; both families are always fed, and only the version's own family is read.
        /// </summary>
        private TlsSha256 m_objSHA256 = new TlsSha256();
        private TlsSha256 m_objSHA256_2 = new TlsSha256();
        /// <summary>
        /// Cipher objects for both directions; InitializeKey chooses one of each kind for the
        /// negotiated algorithm and stores it in m_pClientKey or m_pServerKey.
        /// </summary>
        private TlsRC4 m_objClientRC4 = new TlsRC4();
        private TlsRC4 m_objServerRC4 = new TlsRC4();
        private TlsTripleDES m_objClient3DES = new TlsTripleDES();
        private TlsTripleDES m_objServer3DES = new TlsTripleDES();
        private TlsAES m_objClientAES = new TlsAES();
        private TlsAES m_objServerAES = new TlsAES();
        /// <summary>
        /// Session ID echoed by the server; the ClientHello always offers an empty one.
        /// </summary>
        private TlsBlob m_objSessionID;
        /// <summary>
        /// Unassigned until ComputeKeys runs, so the encrypted paths of Send, Receive, Send12 and
        /// Receive12 depend on the key exchange having set it.
        /// </summary>
        private HMAC_Delegate HMAC;
        /// <summary>
        /// 48-byte master secret from the PRF over the premaster; it feeds the key expansion and
        /// both Finished values.
        /// </summary>
        private TlsBlob m_objMasterSecret;
        private TlsBlob m_objClientRandom;
        private TlsBlob m_objServerRandom;
        /// <summary>
        /// Slices of the key block cut by ComputeKeys. MAC keys are empty under AES-GCM. The IVs
        /// are empty for TLS 1.2 CBC suites, because each of those records carries its own IV.
        /// </summary>
        private TlsBlob m_objClientWriteMAC;
        private TlsBlob m_objServerWriteMAC;
        private TlsBlob m_objClientWriteKey;
        private TlsBlob m_objServerWriteKey;
        private TlsBlob m_objClientWriteIV;
        private TlsBlob m_objServerWriteIV;
        /// <summary>
        /// Point at one of the cipher objects above once InitializeKey has run for that direction;
        /// they stay null before the matching ChangeCipherSpec.
        /// </summary>
        private TlsKey m_pClientKey;
        private TlsKey m_pServerKey; //One for client and another for server
        internal Socket m_objSocket;
        /// <summary>
        /// Record sequence numbers used in each MAC or GCM additional data; InitializeKey resets a
        /// counter to 0 when its direction starts encrypting, and every encrypted record in that
        /// direction increments it after use.
        /// </summary>
        internal int m_nClientSeqNum;
        internal int m_nServerSeqNum;
        /// <summary>
        /// The client flag turns on right after our ChangeCipherSpec is sent, and the server flag
        /// right after the server's ChangeCipherSpec is read; before that, records travel as plain
        /// bodies.
        /// </summary>
        internal bool m_bClientEncrypt;
        internal bool m_bServerEncrypt;
        /// <summary>
        /// Set only when all three handshake steps finish without a TlsException.
        /// </summary>
        internal bool m_bHandshakeSuccess;
        /// <summary>
        /// Set when the server flight holds a CertificateRequest, so DoClientKeyExchange sends an
        /// empty Certificate message in front of the key exchange.
        /// </summary>
        internal bool m_bClientCertRequested;
        /// <summary>
        /// Negotiated suite parameters copied from the matching table entry in DoServerHello and
        /// read by ComputeKeys, InitializeKey and the TLS 1.2 record code.
        /// </summary>
        private TlsCipherAlgorithm m_nCipherAlgorithm;
        private TlsMacAlgorithm m_nMacAlgorithm;
        private int m_nKeySize;
        private int m_nMaterialKeySize;
        private int m_nIVSize;
        private TlsCompressionMethod m_nCompressionMethod;
        internal ushort m_nCipherSuite;
        /// <summary>
        /// MAC length in bytes for the record layer: 20 for SHA, 16 otherwise under TLS 1.0, 32 for
        /// SHA256 and 20 for SHA under TLS 1.2, and 0 under AES-GCM; set in ComputeKeys.
        /// </summary>
        private int m_nHashSize;
        /// <summary>
        /// True only while DoClientKeyExchange waits for the server's ChangeCipherSpec and
        /// Finished; application data decrypted in that window sets m_bSMTPGreetingReceived.
        /// </summary>
        internal bool m_bInsideDoClientKeyExchange;
        internal bool m_bSMTPGreetingReceived;
        /// <summary>
        /// Drives every version branch: hello contents, the choice of PRF, the Send or Send12 and
        /// Receive or Receive12 paths, and the transcript hashes used for Finished.
        /// </summary>
        private ushort m_nTlsVersion;
        private PRF_Delegate m_fnPRF;
        /// <summary>
        /// ECDHE data from ServerKeyExchange: the server's 65-byte point, its signature, and the 69
        /// signed parameter bytes.
        /// </summary>
        TlsBlob m_objECDHServerPublicKey;
        TlsBlob m_objECDHSignature;
        TlsBlob m_objECDHParams;

        /// <summary>
        /// Set from the chosen suite code in DoServerHello; m_bECDH selects the key exchange, and
        /// m_bAEAD selects GCM records and the key-block layout.
        /// </summary>
        internal bool m_bECDH;
        internal bool m_bAEAD;


        /// <summary>
        /// Starts at TLS 1.2 with the matching PRF; the TLS 1.0 branch takes effect only after
        /// SetTlsVersion.
        /// </summary>
        internal TlsManager()
        {
            m_nTlsVersion = TLS_VERSION_1_2;
            
            if (m_nTlsVersion == TLS_VERSION_1_0)
                m_fnPRF = TlsBlob.PRF;
            else
                m_fnPRF = TlsBlob.PRF12;
        }

        /// <summary>
        /// Attaches the socket and clears the per-connection flags and sequence counters.
        /// Transcript hashes, keys and certificate slots are left as they are, so they carry over
        /// if the same instance is reused.
        /// </summary>
        public void SetSocket(Socket socket)
        {
            m_objSocket = socket;
            m_bClientEncrypt = m_bServerEncrypt = false;
            m_nClientSeqNum = m_nServerSeqNum = 0;
            m_bHandshakeSuccess = false;
            m_bClientCertRequested = false;
            m_bInsideDoClientKeyExchange = m_bSMTPGreetingReceived = false;
        }

        /// <summary>
        /// Any value other than TLS_VERSION_1_0 selects the 1.2 PRF. Send and Receive use the 1.2
        /// record paths only when the value equals TLS_VERSION_1_2, so this must be one of the two
        /// constants.
        /// </summary>
        internal void SetTlsVersion(ushort nTlsVersion)
        {
            m_nTlsVersion = nTlsVersion;

            if (m_nTlsVersion == TLS_VERSION_1_0)
                m_fnPRF = TlsBlob.PRF;
            else
                m_fnPRF = TlsBlob.PRF12;
        }

        /// <summary>
        /// Splits the data into records of at most 16384 bytes and, when bAcceptReply is set, waits
        /// for a reply only after the last record. For example, nLen 40000 gives records of 16384,
        /// 16384 and 7232 bytes, and the reply is read after the third. nLen 0 still sends one
        /// empty record.
        /// </summary>
        public bool SocketSend(byte[] pData, int nStart, int nLen, bool bAcceptReply)
        {
            // Filled by Send only on the last chunk, and only when a reply is wanted; otherwise it
            // stays empty and the reply check below is skipped.
            TlsBlob objServerResponse = new TlsBlob();

            try
            {
                int nThisLen, nCurrStart = nStart;

                //Guard against excessively long envelopes
                do
                {
                    nThisLen = (nLen >= 16384) ? 16384 : nLen;

                    // New envelope
                    TlsBlob blob = new TlsBlob();

                    blob.Append(pData, nCurrStart, nThisLen);
                    nCurrStart += nThisLen;
                    nLen -= nThisLen;

                    //Send the envelope
                    Send(TlsContentType.ctApplicationData, blob, (bAcceptReply && nLen == 0) ? objServerResponse : null);

                } while(nLen > 0);

                // A reply longer than three bytes whose first byte is '4' or '5' counts as a
                // failure code; it becomes a TlsException carrying the whole reply text, so the
                // method returns false with that text in m_bstrError.
                if (objServerResponse.Length > 3)
                {
                    if ((objServerResponse[0] == '5') || (objServerResponse[0] == '4'))
                    {
                        throw new TlsException(Encoding.UTF8.GetString(objServerResponse.m_pBuffer), TlsExceptionType.smtp, TlsExceptionLocation.tlsError500);
                    }
                }
            }
            catch(TlsException e)
            {
                m_bstrError = e.m_bstrError;
                return false;
            }
            return true;
        }

        /// <summary>
        /// The three steps must run in this order: each reads fields set by the previous one, such
        /// as the client random, the server random, the certificates and the negotiated suite. A
        /// TlsException stops the sequence and leaves its text in m_bstrError; other exception
        /// types propagate to the caller.
        /// </summary>
        public bool DoHandshake()
        {
            try
            {
                // Collects the decrypted server handshake flight in DoClientHello so that
                // DoServerHello can parse it.
                TlsBlob objServerResponse = new TlsBlob();

                DoClientHello(objServerResponse);
                DoServerHello(objServerResponse);
                DoClientKeyExchange();
            }
            catch (TlsException e)
            {
                m_bstrError = e.m_bstrError;
                return false;
            }

            m_bHandshakeSuccess = true;
            return true;
        }

        /// <summary>
        /// Builds and sends the ClientHello, reads records until the gathered handshake bytes end
        /// with an empty ServerHelloDone, and then feeds the ClientHello and the whole server
        /// flight into every transcript hash.
        /// </summary>
        private void DoClientHello(TlsBlob ServerBlob)
        {
            //Create Client Hello message
             //Create Client Hello Body - length is variable inside list of cipher suits are appended
            TlsBlob objBody = new TlsBlob();
            // Kept in a field because the client random is reused in the master-secret seed, the
            // key-expansion seed and the ECDHE signature check.
            TlsBlob objClientRandom = TlsBlob.Random();
            m_objClientRandom = objClientRandom;

            // The body starts with the offered version; DoServerHello rejects any other version in
            // the reply.
            objBody.Append((uint) m_nTlsVersion, 2); //Latest version supported by the client
            objBody.Append(objClientRandom);
            // A zero-length session ID, so no session resumption is attempted.
            objBody.Append('\0'); //Session ID Length

            // The offered suites come from the table for the current version, two bytes per suite
            // code, in table order.
            TlsBlob objSuits = new TlsBlob(); //Supported Cipher Suits
            
            if (m_nTlsVersion == TLS_VERSION_1_0)
                for (int i = 0; i < m_arrSupportedCiphers.Length; i++)
                    objSuits.Append((uint)m_arrSupportedCiphers[i].m_nCode, 2);
            else
		for (int i = 0; i < m_arrSupportedCiphers12.Length; i++)
                    objSuits.Append((uint)m_arrSupportedCiphers12[i].m_nCode, 2);
            
            // The suite list goes in as a vector with a two-byte length field, as the ClientHello
            // layout requires.
            objBody.AppendVector(objSuits, 2);

            // One compression method follows, the null method, so records are never compressed.
            objBody.Append('\x01'); //Compression Methods and Length
            objBody.Append('\0');   //By default, no compression supported

            // Adds nothing under TLS 1.0; under TLS 1.2 it adds the extension block needed for the
            // ECDHE suites.
            this.AppendExtensions(objBody);

            //Create Client Hello Handshake
            TlsBlob objClientHello = new TlsBlob();

            // Handshake header: one type byte, then the body with a three-byte length.
            objClientHello.Alloc(1);
            objClientHello.InsertNumber((uint) TlsHandshakeType.htClientHello, 0, 1);
            objClientHello.AppendVector(objBody, 3);

            //Send data
            Send(TlsContentType.ctHandshake, objClientHello, null);

            //Receive Server Response
            TlsBlob objSrvEnvelope;
            int tot_len;

            // Receive strips record headers, so ServerBlob holds only handshake messages. The loop
            // ends once those bytes finish with the ServerHelloDone type followed by a zero
            // three-byte length. The tot_len <= 4 test keeps the index checks from reaching before
            // the start of the data.
            do
            {
                objSrvEnvelope = new TlsBlob();
                Receive(objSrvEnvelope);
                ServerBlob.Append(objSrvEnvelope);
                tot_len = ServerBlob.Length;
            } while (tot_len <= 4 || ServerBlob[tot_len-1] != 0 || ServerBlob[tot_len-2] != 0 || ServerBlob[tot_len-3] != 0 || ServerBlob[tot_len-4] != (byte) TlsHandshakeType.htServerHelloDone);

            // The order matters: the ClientHello must enter each hash before the server's bytes,
            // matching the order in which both sides saw the messages.
            m_objMD5.Add(objClientHello);
            m_objSHA.Add(objClientHello);
            m_objMD5.Add(ServerBlob);
            m_objSHA.Add(ServerBlob);

            // The second set receives identical input for now; it differs only after the client
            // Finished is added later.
            m_objMD5_2.Add(objClientHello);
            m_objSHA_2.Add(objClientHello);
            m_objMD5_2.Add(ServerBlob);
            m_objSHA_2.Add(ServerBlob);

            // SHA-256 copies are fed as well, so TLS 1.2 Finished values can be computed from the
            // same transcript.
            m_objSHA256.Add(objClientHello);
            m_objSHA256.Add(ServerBlob);
            m_objSHA256_2.Add(objClientHello);
            m_objSHA256_2.Add(ServerBlob);
        }

        /// <summary>
        /// Walks the concatenated server messages, branching on each type byte and moving p past
        /// each message. It stores the server random, session ID, negotiated suite, certificates
        /// and, for ECDHE, the server point after checking its signature. It throws when a length
        /// runs past the data, the version or suite differs from the offer, a type is not handled,
        /// or no certificate arrived.
        /// </summary>
        private void DoServerHello(TlsBlob objResponse)
        {
             int i;
            bool bSuitFound;
            int nSecLen;
            int nVersion;
            int iCurrLen, iCertLen;
            // Stays 0 unless a Certificate message is parsed, which triggers the final exception.
            int nNrOfCerts = 0;

            // Analyse data - extract certificates
            int p = 0;

            while (p < objResponse.Length)
            {
                //Read handshake type and move pointer
                TlsHandshakeType nHandshakeType = (TlsHandshakeType) objResponse[p++];

                switch (nHandshakeType)
                {
                    case TlsHandshakeType.htServerHello:
                        // Each handshake message carries a three-byte body length after its type
                        // byte.
                        nSecLen = objResponse.ReadNumber(p, 3);
                        p += 3;

                        //Check this length
                        if (p + nSecLen > objResponse.Length)
                        {
                            throw new TlsException("ServerHello: total length is out of bounds.", TlsExceptionType.tls, TlsExceptionLocation.tlsErrorSHello1);
                        }

                        //Read and check version
                        nVersion = objResponse.ReadNumber(p, 2);
                        p += 2;

                        // The version must equal the offered one exactly; a server that answers
                        // with another version ends the handshake.
                        if (nVersion != m_nTlsVersion)
                        {
                            throw new TlsException(string.Format("Wrong protocol version: 0x{0:X04}.", nVersion), TlsExceptionType.tls, TlsExceptionLocation.tlsErrorSHello2);
                        }

                        //Read server random
                        m_objServerRandom = objResponse.SubBlob(p, 32);
                        // The server random just copied is 32 bytes; it goes into the
                        // master-secret seed after the client random, into the key-expansion seed
                        // before it, and into the signed ECDHE data.
                        p += 32;

                        //Read session ID
                        int nSessionIDLen;

                        // The bound check requires at least one byte after the session ID, because
                        // the suite and compression fields follow it.
                        nSessionIDLen = objResponse.ReadNumber(p, 1);
                        p++;
                        if (p + nSessionIDLen >= objResponse.Length)
                        {
                            throw new TlsException("ServerHello: length of session ID is out of boundaries.", TlsExceptionType.tls, TlsExceptionLocation.tlsErrorSHello3);
                        }

                        m_objSessionID = objResponse.SubBlob(p, nSessionIDLen);
                        p += nSessionIDLen;

                        //Read cipher suite
                        int nSuit;
                        
                        // Two-byte suite code chosen by the server.
                        nSuit = objResponse.ReadNumber(p, 2);
                        p += 2;

                        bSuitFound = false;

			// Only a code from the table for the current version is accepted, and the matching
			// entry supplies all size and algorithm fields used later.
			if (m_nTlsVersion == TLS_VERSION_1_0)
			{
                       		 for (i = 0; i < m_arrSupportedCiphers.Length; i++)
                       		 {
                       		     if (m_arrSupportedCiphers[i].m_nCode == nSuit)
                       		     {
                       		         bSuitFound = true;
                       		         m_nCipherAlgorithm = m_arrSupportedCiphers[i].m_nCipher;
                       		         m_nMacAlgorithm = m_arrSupportedCiphers[i].m_nMac;
                       		         m_nKeySize = m_arrSupportedCiphers[i].m_nKeySize;
                       		         m_nMaterialKeySize = m_arrSupportedCiphers[i].m_nMaterialKeySize;
                       		         m_nIVSize = m_arrSupportedCiphers[i].m_nIVSize;
                       		         m_nCipherSuite = m_arrSupportedCiphers[i].m_nCode;
                       		         break;
                       		     }
                       		 }
                    	}
                    	else
                    	{
                       		 for (i = 0; i < m_arrSupportedCiphers12.Length; i++)
                       		 {
                       		     if (m_arrSupportedCiphers12[i].m_nCode == nSuit)
                       		     {
                       		         bSuitFound = true;
                       		         m_nCipherAlgorithm = m_arrSupportedCiphers12[i].m_nCipher;
                       		         m_nMacAlgorithm = m_arrSupportedCiphers12[i].m_nMac;
                       		         m_nKeySize = m_arrSupportedCiphers12[i].m_nKeySize;
                       		         m_nMaterialKeySize = m_arrSupportedCiphers12[i].m_nMaterialKeySize;
                       		         m_nIVSize = m_arrSupportedCiphers12[i].m_nIVSize;
                       		         m_nCipherSuite = m_arrSupportedCiphers12[i].m_nCode;
                       		         break;
                       		     }
                       		 }
			}

                       	if (!bSuitFound)
                        {
                            throw new TlsException(String.Format("Cipher suite 0x{0:x04} offered by the server is not supported.", nSuit), TlsExceptionType.tls, TlsExceptionLocation.tlsErrorSHello4);
                        }

                        // Codes above 0xFF mark ECDHE; in the 1.2 table these are 0xC027 and
                        // 0xC02F. Codes 0x9C and 0xC02F mark AES-GCM, so 0x9C gives RSA key
                        // exchange with GCM records and 0xC02F gives ECDHE with GCM.
                        m_bECDH = nSuit > 0xff;
                        m_bAEAD = nSuit == 0x9C || nSuit == 0xC02F;

                        //Read compression method
                        m_nCompressionMethod = (TlsCompressionMethod) objResponse.ReadNumber(p, 1);
                        // After the compression byte, p becomes nSecLen + 4, which is the end of
                        // the ServerHello only because that message starts at offset 0 (one type
                        // byte, three length bytes and nSecLen body bytes). For example, nSecLen
                        // 70 moves p to 74, past any extensions.
                        p++;

                        // one byte for compression method
                        // two bytes extensions
                        p = nSecLen+4;  // skipping the rest
                        break;

                    case TlsHandshakeType.htCertificate: //Certificate

                        // Read total length
                        nSecLen = objResponse.ReadNumber(p, 3);
                        p += 3;

                        //Check this length
                        if (p + nSecLen > objResponse.Length)
                        {
                            throw new TlsException("Certificate: total length is out of bounds.", TlsExceptionType.tls, TlsExceptionLocation.tlsErrorSHello5);
                        }

                        // Get all certificates
                        iCurrLen = p;
                        nNrOfCerts = 0;
                        // The three-byte certificate-list length is read and passed over; the loop
                        // is bounded by the message length instead.
                        objResponse.ReadNumber(iCurrLen, 3);
                        iCurrLen += 3;
                        // Each entry is a three-byte length followed by that many certificate
                        // bytes.
                        while (iCurrLen < p + nSecLen)
                        {
                            iCertLen = objResponse.ReadNumber(iCurrLen, 3);
                            iCurrLen += 3;
                            // Entries past the fifth are skipped but still counted, so nNrOfCerts
                            // can exceed the array size.
                            if (nNrOfCerts < TLS_MAX_CERTS)
                                m_objServerCerts[nNrOfCerts] = objResponse.SubBlob(iCurrLen, iCertLen);
                            nNrOfCerts ++;

                            iCurrLen += iCertLen;
                        }
                        // p moves by the declared message length, whatever the inner loop
                        // consumed.
                        p += nSecLen;
                        break;

                    // ServerHelloDone is expected to have an empty body; only its length field is
                    // skipped.
                    case TlsHandshakeType.htServerHelloDone:
                        nSecLen = objResponse.ReadNumber(p, 3);
                        p += 3;  //skip rest (should be 0 length)
                        break;

                    // The request body is skipped unread; only the flag matters, and it leads to
                    // an empty client Certificate.
                    case TlsHandshakeType.htCertificateRequest:
                        nSecLen = objResponse.ReadNumber(p, 3);
                        //Check this length
                        if (p + nSecLen > objResponse.Length)
                        {
                            throw new TlsException("CertificateRequest: total length is out of bounds.", TlsExceptionType.tls, TlsExceptionLocation.tlsErrorSHello5);
                        }
                        p += 3 + nSecLen;

                        m_bClientCertRequested = true;
                        break;

                    // Parses the ECDHE parameters: a curve type byte, a two-byte named curve, a
                    // one-byte point length and the point, then a two-byte signature algorithm and
                    // a signature with a two-byte length.
                    case TlsHandshakeType.htServerKeyExchange:
                        nSecLen = objResponse.ReadNumber(p, 3);
                        //Check this length
                        if (p + nSecLen > objResponse.Length)
                        {
                            throw new TlsException("ServerKeyExchange: total length (%d) is out of bounds.", nSecLen, TlsExceptionType.tls, TlsExceptionLocation.tlsErrorSHello1);
                        }
                        p += 3;

                        // verify the server's key exchange properties
                        int curveType = objResponse.ReadNumber(p, 1);
                        // Only curve type 3 (named_curve) is accepted.
                        if (curveType != 3)
                        {
                            throw new TlsException("ServerKeyExchange: invalid curve type {0}, expected 3 (named_curve).", curveType, TlsExceptionType.tls, TlsExceptionLocation.tlsErrorSHello1);
                        }
                        p += 1;
                        int namedCurve = objResponse.ReadNumber(p, 2);
                        // Only curve 23, which the message calls secp256r1, is accepted; it is
                        // also the only curve offered in AppendExtensions.
                        if (namedCurve != 0x17)
                        {
                            throw new TlsException("ServerKeyExchange: unsupported named curve {0}, expected 23 (secp256r1).", namedCurve, TlsExceptionType.tls, TlsExceptionLocation.tlsErrorSHello1);
                        }
                        p += 2;
                        nSecLen = objResponse.ReadNumber(p, 1);
                        // The point must be 65 bytes: a format byte and two 32-byte coordinates.
                        // DoClientKeyExchange later drops the first byte and keeps 64.
                        if (nSecLen != 65)
                        {
                            throw new TlsException("ServerKeyExchange: invalid public key length ({0}), expected 65.", nSecLen, TlsExceptionType.tls, TlsExceptionLocation.tlsErrorSHello1);
                        }
                        p += 1;
                        //
                        // store the server's public key
                        m_objECDHServerPublicKey = objResponse.SubBlob(p, nSecLen);
                        p += nSecLen;
                        // Once past the point, p-69 is the start of the parameters: 1 curve-type
                        // byte, 2 curve bytes, 1 length byte and 65 point bytes make 69. The
                        // server signs exactly this block together with both randoms.
                        m_objECDHParams = objResponse.SubBlob(p-69,69);
                        //
                        nSecLen = objResponse.ReadNumber(p, 2);
                        // Only the two algorithm pairs listed in the signature_algorithms
                        // extension are accepted.
                        if ( (UInt16)nSecLen != 0x0201 && (UInt16)nSecLen != 0x0401)
                        {
                            // SHA1/RSA or SHA256/RSA
                            throw new TlsException("ServerKeyExchange: invalid signature algorithm (0x{0:x02}), expected 0x0201 or 0x0401.", nSecLen, TlsExceptionType.tls, TlsExceptionLocation.tlsErrorSHello1);
                        }
                        // 0x0401 selects SHA-256 for the signature check, and 0x0201 selects
                        // SHA-1.
                        bool use_sha256 = (UInt16)nSecLen == 0x0401;
                        p += 2;
                        nSecLen = objResponse.ReadNumber(p, 2);
                        if (p + nSecLen > objResponse.Length)
                        {
                            throw new TlsException("ServerKeyExchange: signature length ({0}) is out of bounds.", nSecLen, TlsExceptionType.tls, TlsExceptionLocation.tlsErrorSHello1);
                        }
                        p += 2;
                        // store the signature
                        m_objECDHSignature = objResponse.SubBlob(p, nSecLen);
                        // The signature must cover the client random, the server random and the 69
                        // parameter bytes in that order, checked with the key from certificate
                        // slot 0. This works only if the Certificate message came earlier in the
                        // flight.
                        p += nSecLen;

                        // verify the signature:
                        if (!TlsBlob.VerifySignature(m_objServerCerts[0], m_objClientRandom+m_objServerRandom+m_objECDHParams, m_objECDHSignature, use_sha256))
                        {
                            throw new TlsException("ServerKeyExchange: signature not validated.", TlsExceptionType.tls, TlsExceptionLocation.tlsErrorSHello1);
                        }


                        break;

                    // HelloRequest has no effect here; only its type byte is consumed.
                    case TlsHandshakeType.htHelloRequest:
                        break;

                    default:
                        throw new TlsException(String.Format("Handshake type {0} not supported.", nHandshakeType), TlsExceptionType.tls, TlsExceptionLocation.tlsErrorSHello6);
                }

            }
            
            if (nNrOfCerts == 0)
            {
                throw new TlsException("The server did not provide a certificate.", TlsExceptionType.tls, TlsExceptionLocation.tlsErrorSHello7);
            }
        }

        /// <summary>
        /// Produces the premaster secret (an RSA-encrypted random value or an ECDHE shared secret),
        /// validates the certificates, and derives the master secret and key block. It then sends
        /// an optional empty Certificate, the ClientKeyExchange, ChangeCipherSpec and Finished, and
        /// finally checks the server's ChangeCipherSpec and Finished.
        /// </summary>
        private void DoClientKeyExchange()
        {
            TlsBlob PreMasterSecret = new TlsBlob();
            TlsBlob EncPreMaster = new TlsBlob();

            if (!m_bECDH)
            {
                // The RSA premaster is 48 bytes, starting with the two-byte offered version; the
                // rest is filled from two fresh random blobs.
                PreMasterSecret.Alloc(48);
                PreMasterSecret.InsertNumber(m_nTlsVersion, 0, 2); //TLS protocol version
                TlsBlob Random1 = TlsBlob.Random();
                TlsBlob Random2 = TlsBlob.Random();
                PreMasterSecret.Copy(Random1, 2, 4, 28);
                PreMasterSecret.Copy(Random2, 2 + 28, 4, 18);
                // Encrypted with the public key of certificate slot 0; this encrypted form is what
                // the ClientKeyExchange carries.
                EncPreMaster = TlsBlob.EncryptWithCert(m_objServerCerts[0], PreMasterSecret);
            }
            else
            {
                //
                // generate premaster secret for ECDHE:
                byte[] pubkey = new byte[64];
                // A fresh key pair on the curve the server named: a 64-byte public key made of raw
                // coordinates and a 32-byte private key.
                byte[] privkey = new byte[32];
                //
                EllipticCurveCryptoProvider ec = new EllipticCurveCryptoProvider(EllipticCurveNames.Secp256R1);
                ec.make_key(pubkey, privkey);
                // Calculate secret (ECDH)
                byte[] serverkey = new byte[64];
                // Skips the format byte of the server's 65-byte point, leaving the 64 coordinate
                // bytes the provider expects.
                Array.Copy(m_objECDHServerPublicKey.m_pBuffer, 1, serverkey, 0, 64);
                // The shared secret becomes the premaster secret as it is.
                byte[] secret = ec.shared_secret(serverkey, privkey);
                //
                PreMasterSecret.Append(secret);
                //
                TlsBlob pointpubkey = new TlsBlob();
                // Our point goes out with format byte 4 in front of the 64 coordinates, inside a
                // one-byte length, for 65 bytes in total.
                pointpubkey.Append((uint)4,1);
                pointpubkey.Append(pubkey);
                EncPreMaster.AppendVector(pointpubkey,1);
            }
            // Validation runs after the premaster is ready but before anything is sent, so a
            // rejected certificate throws before the key exchange leaves the client.
            TlsBlob.ValidateCertificate(m_objServerCerts, m_strHost);

            // Generate Master Key
            m_objMasterSecret = m_fnPRF(PreMasterSecret, "master secret", m_objClientRandom + m_objServerRandom, 48);

            // Needs the master secret just derived: 48 bytes from the premaster, seeded with the
            // client random then the server random. ComputeKeys expands it with the randoms in the
            // opposite order.
            ComputeKeys();

            TlsBlob ClientKeyXchange = new TlsBlob();
            TlsBlob ClientKeyExHandshake = new TlsBlob();

            // Append the client key exchange
            ClientKeyExHandshake.Alloc(1);
            // The ClientKeyExchange is built as a handshake message: a type byte, then the
            // key-exchange data with a three-byte length.
            ClientKeyExHandshake.InsertNumber((uint)TlsHandshakeType.htClientKeyExchange, 0, 1);
            ClientKeyExHandshake.AppendVector(EncPreMaster, 3);

            // The empty Certificate carries a three-byte body length of 3 and an empty three-byte
            // certificate list.
            if (m_bClientCertRequested)
            {   // We send an empty certificate.
                TlsBlob Client_Certificate = new TlsBlob();
                Client_Certificate.Append(new byte[] {
                    (byte)TlsHandshakeType.htCertificate, // certificate message
                    0,0,3, // length (3 octets)
                    0,0,0  // certificate list length + identifier (zero-length)
                });
                ClientKeyXchange += Client_Certificate;
            }
            // The Certificate, when present, must come before the ClientKeyExchange; both go out
            // in one plaintext record, because client encryption is still off.
            ClientKeyXchange += ClientKeyExHandshake;
            Send(TlsContentType.ctHandshake, ClientKeyXchange, null);

            // The hashes take this record's handshake bytes before either Finished value is
            // computed.
            m_objMD5.Add(ClientKeyXchange);
            m_objSHA.Add(ClientKeyXchange);
            m_objMD5_2.Add(ClientKeyXchange);
            m_objSHA_2.Add(ClientKeyXchange);
            m_objSHA256.Add(ClientKeyXchange);
            m_objSHA256_2.Add(ClientKeyXchange);

            // Send notification that client encrypts from now
            TlsBlob ccs = new TlsBlob();
            // The ChangeCipherSpec body is the single byte 1. Send turns client encryption on only
            // after this record has gone out, so this record is plain and every later one is
            // encrypted.
            ccs.Append(1, 1);
            Send(TlsContentType.ctChangeCipherSpec, ccs, null);

            //Send Client finished message
            TlsBlob Finished = new TlsBlob();
            Finished.Append((uint) TlsHandshakeType.htFinished, 1); //Finished
            // Only the first set is closed, so the client verify data covers everything before
            // this Finished message. TLS 1.0 uses MD5 and SHA-1 joined together, and 1.2 uses
            // SHA-256.
            m_objMD5.Done();
            m_objSHA.Done();
            m_objSHA256.Done();
            TlsBlob VerifyData = m_fnPRF(m_objMasterSecret, "client finished",  //Pseudorandom function
                    (m_nTlsVersion == TLS_VERSION_1_0) ? m_objMD5 + m_objSHA : m_objSHA256, 12);
            // Verify data is 12 bytes, wrapped with the Finished type and a three-byte length.
            Finished.AppendVector(VerifyData, 3);

            TlsBlob objServerResponse = new TlsBlob();

            // The first encrypted record; it uses sequence number 0 after the reset in
            // InitializeKey.
            Send(TlsContentType.ctHandshake, Finished, null);

            m_bInsideDoClientKeyExchange = true;
            // Reads until more than one byte of payload is gathered, because the server's
            // ChangeCipherSpec alone yields one byte and the Finished may come in a later read.
            // Receive turns server decryption on when it meets that ChangeCipherSpec.
            do {
                TlsBlob objSrvEnvelope = new TlsBlob();
                Receive(objSrvEnvelope);
                objServerResponse.Append(objSrvEnvelope);

            } while (objServerResponse.Length <= 1);
            // the server may send ccs and server finished
            // in different envelopes in this part
            m_bInsideDoClientKeyExchange = false;

            // The second set takes the client Finished before closing, which is what the server's
            // verify data covers.
            m_objMD5_2.Add(Finished);
            m_objSHA_2.Add(Finished);
            m_objMD5_2.Done();
            m_objSHA_2.Done();

            m_objSHA256_2.Add(Finished);
            m_objSHA256_2.Done();

            // Analyse server response
            int pe = 0;
            // A leading byte of 1 is the server's plaintext ChangeCipherSpec body and is skipped.
            if (objServerResponse[pe] == 1) pe ++; // ccs
            if (objServerResponse[pe++] != (byte)TlsHandshakeType.htFinished)
            {
                throw new TlsException("Invalid server response, HandshakeType = Finished expected.", TlsExceptionType.tls, TlsExceptionLocation.tlsErrorKeyXChange1);
            }

            // Read Length
            int nLength = objServerResponse.ReadNumber(pe, 3);

            // The Finished body must be exactly 12 bytes and lie within the received data.
            if (nLength != 12 || pe + nLength > objServerResponse.Length)
            {
                throw new TlsException("Invalid server response, incorrect Verify_Data Length.", TlsExceptionType.tls, TlsExceptionLocation.tlsErrorKeyXChange2);
            }
            pe += 3;

            // The expected value uses the "server finished" label over the transcript that
            // includes our Finished; any difference throws.
            TlsBlob VerifyData2 = m_fnPRF(m_objMasterSecret, "server finished",  //Pseudorandom function
                    (m_nTlsVersion == TLS_VERSION_1_0) ? m_objMD5_2 + m_objSHA_2 : m_objSHA256_2, 12);

            if (VerifyData2 != objServerResponse.SubBlob(pe, 12))
            {
                throw new TlsException("Invalid server response, Verify_Data is invalid.", TlsExceptionType.tls, TlsExceptionLocation.tlsErrorKeyXChange3);
            }
        }

        /// <summary>
        /// Frames one TLS 1.0 record: type, version, then the body with a two-byte length. With
        /// client encryption on, it appends an HMAC and encrypts body plus MAC before framing.
        /// After sending our ChangeCipherSpec it turns on client encryption. If pServerResponse is
        /// given, it reads until EntireReplyReceived finds a complete reply.
        /// </summary>
        private void Send(TlsContentType ContentType, TlsBlob Body, TlsBlob pServerResponse)
        {
            if(m_nTlsVersion == TLS_VERSION_1_2)
            {
                Send12(ContentType, Body, pServerResponse);
                return;
            }

            TlsBlob objEnvelope = new TlsBlob();

            //Append content type
            objEnvelope.Alloc(1);
            objEnvelope.InsertNumber((uint) ContentType, 0, 1);

            //Protocol version
            objEnvelope.Append((uint) m_nTlsVersion, 2);

            //If communication is not encrypted just append body
            if (m_bClientEncrypt)
            {
                TlsBlob bodyAndMAC = Body;

                //Append body MAC
                //First compute a sequence number
                TlsBlob seq_num = new TlsBlob();
                // The sequence number enters the MAC as eight bytes and is incremented after use.
                seq_num.Append((uint) m_nClientSeqNum++, 8);
                TlsBlob blob1 = new TlsBlob();
                blob1.Append((uint) ContentType, 1);
                TlsBlob blob2 = new TlsBlob();
                blob2.Append((uint) m_nTlsVersion, 2);
                TlsBlob blob3 = new TlsBlob();
                blob3.Append((uint) Body.Length, 2);

                // The MAC covers the sequence number, type, version, plaintext length and
                // plaintext, so it uses Body.Length from before encryption.
                bodyAndMAC += HMAC(m_objClientWriteMAC, seq_num + blob1 + blob2 + blob3 + Body); //MAC

                //Encrypt
                m_pClientKey.Encrypt(ref bodyAndMAC);

                objEnvelope.AppendVector(bodyAndMAC, 2);
            }
            else
            {
                objEnvelope.AppendVector(Body, 2);
            }

            //Send packet
            try
            {
                m_objSocket.Send(objEnvelope.m_pBuffer, 0, objEnvelope.Length, SocketFlags.None);
            }
            catch (Exception e)
            {
                throw new TlsException(e.Message, TlsExceptionType.winsock, TlsExceptionLocation.tlsErrorSend);
            }

            //Call InitializeKeys as the last step of handshake processing
            if (ContentType == TlsContentType.ctChangeCipherSpec)
            {
                InitializeKey(TlsConnectionEnd.ceClient);
            }

            // Several reads may be needed, because one read can end in the middle of a multi-line
            // reply.
            if (!ReferenceEquals(pServerResponse, null))
            {
                do
                {
                    Receive(pServerResponse);

                } while (!EntireReplyReceived(pServerResponse.m_pBuffer));
            }
        }

        /// <summary>
        /// Treats the reply as lines that begin with three bytes char.IsNumber accepts. A line
        /// whose fourth byte is a space ends the reply (true); any other line must end in CRLF and
        /// be followed by another line. For example, "250-A\r\n250 OK" is true, while "250-A\r\n"
        /// and an empty buffer are false.
        /// </summary>
        internal static bool EntireReplyReceived(byte[] pReply)
        {
            int tot_len = pReply.Length;
            int p = 0;

            while (p < tot_len)
            {
                if (char.IsNumber((char)pReply[p])) // if we are expecting only number code from server
                {
                    p++;

                    if (p < tot_len && char.IsNumber((char)pReply[p]))
                    {
                        p++;

                        if (p < tot_len && char.IsNumber((char)pReply[p]))
                        {
                            //Numeric reply code fully received
                            p++;

                            if (p < tot_len && pReply[p] == ' ') //last line of reply
                            {
                                //we received last line of reply
                                return true;
                            }
                            else // CRLF
                            {
                                while (p < tot_len && pReply[p++] != '\r') ; //Read the rest of the line

                                if (p < tot_len && pReply[p] == '\n') // receieved CRLF?
                                    p++; // skip lf and search for a another number code
                                else 
                                    return false;
                            }
                        }
                        else
                            return false;
                    }
                    else
                        return false;
                }
                else
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Reports whether the buffer ends on a record boundary by walking record headers (type,
        /// version, two-byte length) and returning false when a header or body is cut short. It
        /// returns true for an empty buffer, and as soon as it meets an unknown content type or a
        /// different version. For example, a header declaring 100 bytes followed by 60 bytes gives
        /// false.
        /// </summary>
        internal bool AreAllEnvelopesLoaded(TlsBlob pBlob)
        {
            int tot_len = pBlob.Length;
            // True on empty lets a zero-byte read with nothing buffered end the loop, after which
            // the caller throws "No information received".
            if (tot_len == 0) return true;
            int p = 0;

            while (p < tot_len)
            {
                TlsContentType nContentType = (TlsContentType)(pBlob[p]);
                if (nContentType < TlsContentType.ctChangeCipherSpec || nContentType > TlsContentType.ctApplicationData)
                    return true;

                p++;
                if (p + 2 > tot_len) return false;
                ushort nVersion = (ushort)pBlob.ReadNumber(p, 2);
                //Check version and compression method
                if (nVersion != m_nTlsVersion)
                {
                    return true;
                }
                p += 2;

                if (p + 2 > tot_len) return false;
                int nLength = pBlob.ReadNumber(p, 2);
                p += 2;

                if (p + nLength > tot_len) return false;

                p += nLength;
            }
            return true;
        }

        //Receive envelope, decrypt
        internal void Receive(TlsBlob ppResponse)
        {
            // Receive, for TLS 1.0, reads until the data ends on a record boundary and then
            // handles each record. Encrypted records are decrypted and MAC-checked, and every
            // plaintext body is appended to the output. A ChangeCipherSpec turns server decryption
            // on, and alerts become exceptions.
            if (m_nTlsVersion == TLS_VERSION_1_2)
            {
                Receive12(ppResponse);
                return;
            }

            int nRetVal;
            byte[] buf = new byte[DEFAULT_BUFLEN];
            TlsBlob objData = new TlsBlob();
            TlsBlob objBuffer = new TlsBlob();

            // Receive data
            do
            {
                try
                {
                    // A blocking read; socket errors become TlsException so that the callers'
                    // catch blocks handle them.
                    nRetVal = m_objSocket.Receive(buf);
                }
                catch (Exception e)
                {
                    throw new TlsException(e.Message, TlsExceptionType.winsock, TlsExceptionLocation.tlsErrorRecv);
                }
                // A zero-byte read with data already buffered means the peer closed mid-record;
                // with nothing buffered, the loop ends and the check below reports it.
                if (nRetVal > 0)
                {
                    objData.Append(buf, 0, nRetVal);
                }
                else if (objData.Length > 0)
                {
                    throw new TlsException("The server closed the connection inside a record.", TlsExceptionType.winsock, TlsExceptionLocation.tlsErrorRecv);
                }
            } while (!AreAllEnvelopesLoaded(objData));

            if (objData.Length == 0)
            {
                throw new TlsException("No information received from the server.", TlsExceptionType.winsock, TlsExceptionLocation.tlsErrorNoInfo);
            }
            // Fewer than five bytes cannot hold even one record header.
            if (objData.Length < 5)
            {
                throw new TlsException("Data recevied from the server is too short.", TlsExceptionType.smtp, TlsExceptionLocation.tlsErrorTooShort);
            }

            // Analyse envelope
            int p = 0;

            while (p < objData.Length)
            {
                TlsContentType nContentType = (TlsContentType)(objData[p]);
                p++;

                // An unknown type or a truncated header stops the walk, and any bytes after it are
                // not returned.
                if (nContentType < TlsContentType.ctChangeCipherSpec || nContentType > TlsContentType.ctApplicationData ||
                    p + 2 > objData.Length) break;

                //Check version and compression method
                ushort nVersion = (ushort)objData.ReadNumber(p, 2);
                if (nVersion != m_nTlsVersion)
                {
                    break;
                }
                p += 2;

                int nLength = objData.ReadNumber(p, 2);

                // 16384 + 2048 = 18432 is the largest body accepted.
                if (nLength > 16384 + 2048)  //16KB max + overhead
                {
                    throw new TlsException("Envelope data length exceeds 2^14 + 2048.", TlsExceptionType.tls, TlsExceptionLocation.tlsErrorTooLong);
                }

                p += 2;
                TlsBlob objBody = objData.SubBlob(p, nLength);
                p += nLength;

                //Check if received data is encrypted
                if (m_bServerEncrypt)
                {
                    // Decryption works in place on objBody.
                    m_pServerKey.Decrypt(ref objBody);

                    if (objBody.Length <= 16)
                    {
                        throw new TlsException("Invalid encrypted envelope size.", TlsExceptionType.tls, TlsExceptionLocation.tlsErrorInvSize);
                    }

                    // MAC is a fixed size so they are easily extracted from the end of the block
                    TlsBlob objSrvHMAC = objBody.SubBlob(objBody.Length - m_nHashSize, m_nHashSize);
                    // The MAC is the last m_nHashSize bytes. For a decrypted body of 52 bytes with
                    // a 20-byte SHA MAC, the last 20 bytes are compared and bytes 0 to 31 are the
                    // data, with length 32 written into the MAC input.
                    TlsBlob seq_num = new TlsBlob();
                    seq_num.Append((uint) m_nServerSeqNum++, 8);
                    TlsBlob blob1 = new TlsBlob();
                    blob1.Append((uint) nContentType, 1);
                    TlsBlob blob2 = new TlsBlob();
                    blob2.Append((uint) m_nTlsVersion, 2);
                    TlsBlob blob3 = new TlsBlob();
                    blob3.Append((uint) (objBody.Length - m_nHashSize), 2);

                    //if these hashes are not equal then an error message is fired
                    TlsBlob objSrvHMACLoc = HMAC(m_objServerWriteMAC, seq_num + blob1 + blob2 + blob3 + objBody.SubBlob(0, objBody.Length - m_nHashSize));
                    // A mismatch in any field, including a skipped or repeated sequence number,
                    // throws.
                    if (objSrvHMACLoc != objSrvHMAC)
                    {
                        throw new TlsException("MAC validation failed.", TlsExceptionType.tls, TlsExceptionLocation.tlsErrorMAC);
                    }

                    TlsBlob objResponse = objBody.SubBlob(0, objBody.Length - m_nHashSize);

                    // HandleAlert throws for anything but close_notify. For close_notify it
                    // returns, and the plaintext gathered so far is handed back at once, without
                    // reading the remaining records.
                    if (nContentType == TlsContentType.ctAlert)
                    {
                        HandleAlert(objResponse);
                        ppResponse.Append(objBuffer);
                        return;
                    }
                    objBuffer += objResponse;

                    // Marks application data seen while the handshake waits for the server's
                    // Finished.
                    if (m_bInsideDoClientKeyExchange && nContentType == TlsContentType.ctApplicationData)
                    {
                        m_bSMTPGreetingReceived = true;
                    }
                }
                else
                {
                    // Before server decryption, bodies are appended as they are, including the
                    // server's ChangeCipherSpec byte that DoClientKeyExchange skips.
                    objBuffer += objBody;
                }

                //Check content type
                if (nContentType == TlsContentType.ctChangeCipherSpec)
                {
                    // Decryption starts with the record after the ChangeCipherSpec, with the
                    // server sequence number reset to 0.
                    InitializeKey(TlsConnectionEnd.ceServer);
                }

                // A plaintext alert is checked through objBuffer, which at this point holds every
                // body gathered in this call.
                if (nContentType == TlsContentType.ctAlert)
                {
                    HandleAlert(objBuffer);
                }
            }

            ppResponse.Append(objBuffer);
        }

        /// <summary>
        /// Expects two bytes, a level and a description. It returns quietly only for the
        /// close_notify description and otherwise throws with the level word and the description
        /// name. For example, the warning level with bad_certificate gives "Warning alert received
        /// from the server: bad_certificate.".
        /// </summary>
        private void HandleAlert(TlsBlob Alert)
        {
            if (Alert.Length != 2)
            {
                throw new TlsException("Invalid alert notification length.", TlsExceptionType.tls, TlsExceptionLocation.tlsHandleAlert1);
            }

            //Check alert description
            string strAlert;

            switch (Alert[1])
            {
                case (byte) TlsAlertType.NoAlert: // No alert (close_notify)
                    return;

                case (byte) TlsAlertType.alUnexpectedMessage:
                    strAlert = "unexpected_message";
                    break;

                case (byte) TlsAlertType.alBadRecordMAC:
                    strAlert = "bad_record_mac";
                    break;

                case (byte) TlsAlertType.alDecryptionFailed:
                    strAlert = "decryption_failed";
                    break;

                case (byte) TlsAlertType.alRecordOverflow:
                    strAlert = "record_overflow";
                    break;

                case (byte) TlsAlertType.alDecompressionFailure:
                    strAlert = "decompression_failure";
                    break;

                case (byte) TlsAlertType.alHandshakeFailure:
                    strAlert = "handshake_failure";
                    break;

                case (byte) TlsAlertType.alBadCertificate:
                    strAlert = "bad_certificate";
                    break;

                case (byte) TlsAlertType.alUnsupportedCertificate:
                    strAlert = "unsupported_certificate";
                    break;

                case (byte) TlsAlertType.alCertificateRevoked:
                    strAlert = "certificate_revoked";
                    break;

                case (byte) TlsAlertType.alCertificateExpired:
                    strAlert = "certificate_expired";
                    break;

                case (byte) TlsAlertType.alCertificateUnknown:
                    strAlert = "certificate_unknown";
                    break;

                case (byte) TlsAlertType.alIllegalParameter:
                    strAlert = "illegal_parameter";
                    break;

                case (byte) TlsAlertType.alUnknownCA:
                    strAlert = "unknown_ca";
                    break;

                case (byte) TlsAlertType.alAccessDenied:
                    strAlert = "access_denied";
                    break;

                case (byte) TlsAlertType.alDecodeError:
                    strAlert = "decode_error";
                    break;

                case (byte) TlsAlertType.alDecryptError:
                    strAlert = "decrypt_error";
                    break;

                case (byte) TlsAlertType.alExportRestriction:
                    strAlert = "export_restriction";
                    break;

                case (byte) TlsAlertType.alProtocolVersion:
                    strAlert = "protocol_version";
                    break;

                case (byte) TlsAlertType.alInsufficientSecurity:
                    strAlert = "insufficient_security";
                    break;

                case (byte) TlsAlertType.alInternalError:
                    strAlert = "internal_error";
                    break;

                case (byte) TlsAlertType.alUserCancelled:
                    strAlert = "user_canceled";
                    break;

                case (byte) TlsAlertType.alNoRenegotiation:
                    strAlert = "no_renegotiation";
                    break;

                default:
                    strAlert = "unknown";
                    break;
            }

            // Any level byte other than the warning flag is reported as Fatal.
            string strFullAlert = string.Format("{0} alert received from the server: {1}.", //
                (Alert[0] == (byte)TlsAlertFlag.alfWarning) ? "Warning" : "Fatal", strAlert);

            throw new TlsException(strFullAlert, TlsExceptionType.tls, TlsExceptionLocation.tlsHandleAlert2);
        }

        /// <summary>
        /// Chooses the HMAC and MAC size for the suite and works out how many key-block bytes are
        /// needed. It then runs the PRF with "key expansion" and cuts the result in order: client
        /// MAC, server MAC, client key, server key, then the client and server IVs.
        /// </summary>
        private void ComputeKeys()
        {
            //The first step is to choose a proper HMAC function according to
            //the MAC computation option
            if (m_nMacAlgorithm == TlsMacAlgorithm.SHA)
                HMAC = TlsBlob.HMAC_SHA;
            else
                HMAC = TlsBlob.HMAC_MD5;

            //The second step is to compute the PRF output length

            m_nHashSize = (m_nMacAlgorithm == TlsMacAlgorithm.SHA) ? 20 : 16;
            //                                      MAC                          Keys              Initialization Vectors
            int length = 2 * m_nHashSize + 2 * m_nKeySize + 2 * m_nIVSize; //No support for export mode yet

            // The TLS 1.0 length above includes IVs; a suite with a 20-byte MAC, key size 16 and
            // IV size 16 needs 2*20 + 2*16 + 2*16 = 104 bytes. TLS 1.2 recomputes it without IVs,
            // so the same suite needs 72.
            if (m_nTlsVersion == TLS_VERSION_1_2)
            {
                if (m_nMacAlgorithm == TlsMacAlgorithm.SHA256)
                {
                    // SHA256 suites use a 32-byte MAC and HMAC-SHA256 for records.
                    m_nHashSize = 32;
                    length = 2 * m_nHashSize + 2 * m_nKeySize; 
                    HMAC = TlsBlob.HMAC_SHA256;
                }
                else
                {
                    m_nHashSize = 20;
                    length = 2 * m_nHashSize + 2 * m_nKeySize; 
                    HMAC = TlsBlob.HMAC_SHA;
                }
                // Under AES-GCM the MAC keys are dropped and the implicit IVs added. With a
                // 16-byte key and a 4-byte IV, this gives 2*32 + 2*16 = 96, then +8 and -64, so 40
                // bytes. m_nHashSize becomes 0, so both MAC slices below are empty.
                if (m_bAEAD)
                {
                    length += 2 * m_nIVSize;
                    length -= 2 * m_nHashSize;
                    m_nHashSize = 0;
                }
            }

            //Generate secret key from server and client random using a PRF function
            TlsBlob seed = m_objServerRandom + m_objClientRandom;
            // The seed puts the server random first, the reverse of the master-secret seed.
            TlsBlob keys = m_fnPRF(m_objMasterSecret, "key expansion", seed, length);

            //Fire keys to particular buffers
            int s = 0;
            // s advances by each slice length, so the cuts follow exactly the layout the length
            // was computed for.
            m_objClientWriteMAC = keys.SubBlob(s, m_nHashSize);
            s += m_nHashSize;
            m_objServerWriteMAC = keys.SubBlob(s, m_nHashSize);
            s += m_nHashSize;
            m_objClientWriteKey = keys.SubBlob(s, m_nKeySize);
            s += m_nKeySize;
            m_objServerWriteKey = keys.SubBlob(s, m_nKeySize);
            s += m_nKeySize;

            // IVs come from the key block only for TLS 1.0 and for GCM's implicit part; 1.2 CBC
            // gets empty blobs, because Send12 and Receive12 supply a per-record IV.
            if (m_nTlsVersion == TLS_VERSION_1_0 || m_bAEAD)
            {
                m_objClientWriteIV = keys.SubBlob(s, m_nIVSize);
                s += m_nIVSize;
                m_objServerWriteIV = keys.SubBlob(s, m_nIVSize);
            }
            else
            {
                m_objClientWriteIV = new TlsBlob();
                m_objClientWriteIV.Alloc(0);
                m_objServerWriteIV = new TlsBlob();
                m_objServerWriteIV.Alloc(0);
            }
        }


        /// <summary>
        /// Picks the cipher object for one direction. Anything that is neither RC4 nor AES falls
        /// through to 3DES. It initialises the object with that direction's write key and IV, turns
        /// encryption on for that direction and resets its sequence number to 0.
        /// </summary>
        private void InitializeKey(TlsConnectionEnd Who)
        {
            if (Who == TlsConnectionEnd.ceClient)
            {
                if (m_nCipherAlgorithm == TlsCipherAlgorithm.RC4)
                {
                    m_pClientKey = m_objClientRC4;
                }
                else if (m_nCipherAlgorithm == TlsCipherAlgorithm.AES)
                {
                    m_pClientKey = m_objClientAES;
                }
                else
                {
                    m_pClientKey = m_objClient3DES;
                }
                // For TLS 1.2 CBC the IV here is empty; Send12 and Receive12 initialise the object
                // again with each record's own IV.
                m_pClientKey.Init(m_objClientWriteKey, m_objClientWriteIV);

                m_bClientEncrypt = true;
                m_nClientSeqNum = 0;
            }
            else
            {
                if (m_nCipherAlgorithm == TlsCipherAlgorithm.RC4)
                {
                    m_pServerKey = m_objServerRC4;
                }
                else if (m_nCipherAlgorithm == TlsCipherAlgorithm.AES)
                {
                    m_pServerKey = m_objServerAES;
                }
                else
                {
                    m_pServerKey = m_objServer3DES;
                }
                m_pServerKey.Init(m_objServerWriteKey, m_objServerWriteIV);

                m_bServerEncrypt = true;
                m_nServerSeqNum = 0;
            }
        }

        /// <summary>
        /// Builds the 13-byte MAC and GCM prefix: an eight-byte sequence number, one type byte, two
        /// version bytes and a two-byte length. Sequence 5 with length 300 gives eight bytes for 5,
        /// the type, the version, then the two bytes of 300.
        /// </summary>
        private TlsBlob Seq(int SeqNum, TlsContentType ContentType, ushort TlsVersion, int Length)
        {
            TlsBlob seq_num = new TlsBlob();
            seq_num.Append((uint) SeqNum, 8);
            TlsBlob blob1 = new TlsBlob();
            blob1.Append((uint) ContentType, 1);
            TlsBlob blob2 = new TlsBlob();
            blob2.Append((uint) TlsVersion, 2);
            TlsBlob blob3 = new TlsBlob();
            blob3.Append((uint) Length, 2);
            return seq_num + blob1 + blob2 + blob3;
        }

        // TLSv1.2 Send - https://tools.ietf.org/html/rfc5246, https://tools.ietf.org/html/rfc5116
        private void Send12(TlsContentType ContentType, TlsBlob Body, TlsBlob pServerResponse)
        {
            // Send12 frames a TLS 1.2 record. When client encryption is on, it either uses CBC
            // with a fresh random IV, an HMAC and padding, or AES-GCM with a random 8-byte
            // explicit nonce. After sending, it handles ChangeCipherSpec and waiting for a reply
            // the same way Send does.
            TlsBlob objEnvelope = new TlsBlob();

            //Append content type
            objEnvelope.Alloc(1);
            objEnvelope.InsertNumber((uint) ContentType, 0, 1);

            //Protocol version
            objEnvelope.Append((uint) m_nTlsVersion, 2);

            //If communication is not encrypted just append body
            if (m_bClientEncrypt)
            {
                if (!m_bAEAD)
                {
                    // Each record gets a fresh IV of m_nIVSize bytes, and the cipher object is
                    // initialised again with it before encrypting.
                    TlsBlob iv = TlsBlob.Random12(m_nIVSize);

                    m_pClientKey.Init(m_objClientWriteKey, iv);

                    TlsBlob body = Body;

                    // The MAC covers Seq for the plaintext length, plus the plaintext; the
                    // sequence number increments after use.
                    body = body + HMAC(m_objClientWriteMAC, Seq(m_nClientSeqNum++, ContentType, m_nTlsVersion, Body.Length) + Body); //MAC

                    // The padding makes IV + body + pad a multiple of 16, with every pad byte
                    // equal to extra and extra + 1 bytes in all. An IV of 16 and a body of 100
                    // give 117 % 16 = 5, so extra is 11 and 12 bytes bring the total to 128. When
                    // the remainder is 0, extra is 16 and a whole additional block of 17 bytes is
                    // added.
                    int extra = 16 - ((m_nIVSize + body.Length + 1) % 16);
                    TlsBlob pads = new TlsBlob();
                    pads.Fill((byte)extra, extra + 1);
                    body += pads;

                    //Encrypt
                    m_pClientKey.Encrypt12(body);

                    // The IV travels in the clear before the ciphertext, which is where Receive12
                    // expects it.
                    TlsBlob tmp = iv + body;

                    objEnvelope.AppendVector(tmp, 2);
                }
                else
                {
                    // The GCM nonce is the implicit write IV from the key block followed by 8
                    // random bytes; only the 8 random bytes are sent.
                    TlsBlob iv = m_objClientWriteIV;
                    TlsBlob nonce_explicit = TlsBlob.Random12(8);
                    iv += nonce_explicit;

                    // The additional data uses the plaintext length, and the sequence number is
                    // incremented after use.
                    TlsBlob aad = Seq(m_nClientSeqNum++, ContentType, m_nTlsVersion, Body.Length);

                    TlsBlob c;
                    TlsBlob t;

                    AesGCM.Encrypt(m_objClientWriteKey, iv, Body, aad, out c, out t);

                    // The record body is laid out as explicit nonce, ciphertext, then tag;
                    // Receive12 splits it in the same order.
                    TlsBlob tmp = nonce_explicit + c + t;

                    objEnvelope.AppendVector(tmp, 2);

                }
            }
            else
            {
                objEnvelope.AppendVector(Body, 2);
            }

            //Send packet
            try
            {
                m_objSocket.Send(objEnvelope.m_pBuffer, 0, objEnvelope.Length, SocketFlags.None);
            }
            catch (Exception e)
            {
                throw new TlsException(e.Message, TlsExceptionType.winsock, TlsExceptionLocation.tlsErrorSend);
            }

            //Call InitializeKeys as the last step of handshake processing
            if (ContentType == TlsContentType.ctChangeCipherSpec)
            {
                InitializeKey(TlsConnectionEnd.ceClient);
            }

            if (!ReferenceEquals(pServerResponse, null))
            {
                do
                {
                    Receive(pServerResponse);

                } while (!EntireReplyReceived(pServerResponse.m_pBuffer));
            }
        }

        // TLSv1.2 Receive - https://tools.ietf.org/html/rfc5246, https://tools.ietf.org/html/rfc5116
        private void Receive12(TlsBlob pResponse)
        {
            // Receive12 reads and walks records exactly as Receive does; only the per-record
            // decryption differs, between CBC with a leading IV and AES-GCM with a leading nonce
            // and trailing tag.
            int nRetVal;
            byte[] buf = new byte[DEFAULT_BUFLEN];
            TlsBlob objData = new TlsBlob();
            TlsBlob objBuffer = new TlsBlob();

            // Receive data
            do
            {
                try
                {
                    nRetVal = m_objSocket.Receive(buf);
                }
                catch (Exception e)
                {
                    throw new TlsException(e.Message, TlsExceptionType.winsock, TlsExceptionLocation.tlsErrorRecv);
                }
                if (nRetVal > 0)
                {
                    objData.Append(buf, 0, nRetVal);
                }
                else if (objData.Length > 0)
                {
                    throw new TlsException("The server closed the connection inside a record.", TlsExceptionType.winsock, TlsExceptionLocation.tlsErrorRecv);
                }
            } while (!AreAllEnvelopesLoaded(objData));

            if (objData.Length == 0)
            {
                throw new TlsException("No information received from the server.", TlsExceptionType.winsock, TlsExceptionLocation.tlsErrorNoInfo);
            }
            if (objData.Length < 5)
            {
                throw new TlsException("Data recevied from the server is too short.", TlsExceptionType.smtp, TlsExceptionLocation.tlsErrorTooShort);
            }

            // Analyse envelope
            int p = 0;

            while (p < objData.Length)
            {
                TlsContentType nContentType = (TlsContentType)(objData[p]);
                p++;

                if (nContentType < TlsContentType.ctChangeCipherSpec || nContentType > TlsContentType.ctApplicationData ||
                    p + 2 > objData.Length) break;

                //Check version and compression method
                ushort nVersion = (ushort)objData.ReadNumber(p, 2);
                if (nVersion != m_nTlsVersion)
                {
                    break;
                }
                p += 2;

                int nLength = objData.ReadNumber(p, 2);

                if (nLength > 16384 + 2048)  //16KB max + overhead
                {
                    throw new TlsException("Envelope data length exceeds 2^14 + 2048.", TlsExceptionType.tls, TlsExceptionLocation.tlsErrorTooLong);
                }

                p += 2;
                TlsBlob objBody = objData.SubBlob(p, nLength);
                p += nLength;

                //Check if received data is encrypted
                if (m_bServerEncrypt)
                {
                    TlsBlob PlainText;
                    if(!m_bAEAD)
                    {
                        // The first m_nIVSize bytes are the record's IV, and the rest is
                        // ciphertext.
                        TlsBlob iv = objBody.SubBlob(0, m_nIVSize);
                        TlsBlob body = objBody.SubBlob(m_nIVSize, objBody.Length-m_nIVSize);
                        m_pServerKey.Init(m_objServerWriteKey, iv);
                        // Decrypts in place; the length check and MAC check below apply to the
                        // decrypted body.
                        m_pServerKey.Decrypt12(body);

                        if (body.Length <= 16)
                        {
                            throw new TlsException("Invalid encrypted envelope size.", TlsExceptionType.tls, TlsExceptionLocation.tlsErrorInvSize);
                        }

                        // MAC is a fixed size so they are easily extracted from the end of the block
                        TlsBlob objSrvHMAC = body.SubBlob(body.Length - m_nHashSize, m_nHashSize);

                        TlsBlob seq_num = new TlsBlob();
                        seq_num.Append((uint) m_nServerSeqNum++, 8);
                        TlsBlob blob1 = new TlsBlob();
                        blob1.Append((uint) nContentType, 1);
                        TlsBlob blob2 = new TlsBlob();
                        blob2.Append((uint) m_nTlsVersion, 2);
                        TlsBlob blob3 = new TlsBlob();
                        blob3.Append((uint) (body.Length - m_nHashSize), 2);

                        //if these hashes are not equal then an error message is fired
                        TlsBlob objSrvHMACLoc = HMAC(m_objServerWriteMAC, seq_num + blob1 + blob2 + blob3 + body.SubBlob(0, body.Length - m_nHashSize));
                        if (objSrvHMACLoc != objSrvHMAC)
                        {
                            throw new TlsException("MAC validation failed.", TlsExceptionType.tls, TlsExceptionLocation.tlsErrorMAC);
                        }

                        PlainText = body.SubBlob(0, body.Length - m_nHashSize);
                    }
                    else
                    {
                        // A GCM body needs more than 24 bytes: 8 nonce bytes, 16 tag bytes and at
                        // least one data byte. A 40-byte body splits into 8 nonce, 16 ciphertext
                        // and 16 tag bytes.
                        if(objBody.Length <= 24)
                            throw new TlsException("Invalid AES/GCM encrypted data size.", TlsExceptionType.tls, TlsExceptionLocation.tlsErrorInvSize);

                        TlsBlob nonce_explicit = objBody.SubBlob(0, 8);
                        TlsBlob encrypted_body = objBody.SubBlob(8, objBody.Length-24);
                        TlsBlob tag = objBody.SubBlob(objBody.Length-16, 16);

                        TlsBlob iv = m_objServerWriteIV+nonce_explicit;

                        // The additional data uses the plaintext length, which is the body length
                        // minus 24, and consumes one server sequence number.
                        TlsBlob aad = Seq(m_nServerSeqNum++, nContentType , m_nTlsVersion, objBody.Length-24);

                        // A nonzero result means authentication failed, and no plaintext is used.
                        int res = AesGCM.Decrypt(m_objServerWriteKey, iv, encrypted_body, aad, tag, out PlainText);
                        
                        if(res != 0)
                        {
                            throw new TlsException("AES/GCM authenticated decryption failed.", TlsExceptionType.tls, TlsExceptionLocation.tlsCryptDecrypt);
                        }

                    }
                    // An encrypted alert is handled the same way as in Receive: close_notify
                    // returns what has been gathered so far, and any other alert throws.
                    if (nContentType == TlsContentType.ctAlert)
                    {
                        HandleAlert(PlainText);
                        pResponse.Append(objBuffer);
                        return;
                    }
                    objBuffer += PlainText;

                    if (m_bInsideDoClientKeyExchange && nContentType == TlsContentType.ctApplicationData)
                    {
                        m_bSMTPGreetingReceived = true;
                    }
                }
                else
                {
                    objBuffer += objBody;
                }

                //Check content type
                if (nContentType == TlsContentType.ctChangeCipherSpec)
                {
                    InitializeKey(TlsConnectionEnd.ceServer);
                }

                if (nContentType == TlsContentType.ctAlert)
                {
                    HandleAlert(objBuffer);
                }
            }

            pResponse.Append(objBuffer);
        }

        //Add various TLS extensions
        private void AppendExtensions(TlsBlob blob)
        {
	    // Adds extensions only for TLS 1.2, and only when some offered suite code is above 0x100.
	    // It sends supported groups (curve 23 only), point formats (uncompressed only), signature
	    // algorithms (the two pairs DoServerHello accepts) and an empty renegotiation info.
	    if(m_nTlsVersion == TLS_VERSION_1_0)
		return;
            // check if any ecc ciphers are supported:
            bool use_ec_ciphers = false;
            for (int i = 0; i < m_arrSupportedCiphers12.Length; i++)
                if (m_arrSupportedCiphers12[i].m_nCode > 0x100)
                {
                    use_ec_ciphers = true;
                    break;
                }
            // extensions are not used outside ec ciphers:
            if (!use_ec_ciphers)
                return;
            //
            TlsBlob all_ext = new TlsBlob();
            TlsBlob ext_supp_ec = new TlsBlob();
            // Supported EC - 0xa ext_type, 0x0004 ext_len, 0x0002 supp_ec_len, 0x17 secp256r1
            ext_supp_ec.Append(new byte[]
            {
                    0,0xa,    0,0x4,    0,0x2,    0,0x17,
            });
            // EC Point formats - 0xb ext_type, 2 ext_len, 1_byte_len, uncompressed_point_format
            ext_supp_ec.Append(new byte[]
            {
                    0,0xb,    0,0x2,    0x1,0x0
            });
            // Signature algorithms =  0x0d ext_type, 0x0006 ext_len, 0x0004 signatures,{2-byte_hash_algt+2-byte_sign_algt}
            ext_supp_ec.Append(new byte[]
            {
                    0,0xd,    0,0x6,    0,0x4,    0x2,0x1,  0x4,0x1
            });
            // Renegotiation info - 0xff01 ext_type, 1 ext_len, empty renegotiated_connection
            ext_supp_ec.Append(new byte[]
            {
                    0xFF,0x1, 0,0x1,   0,
            });
            // All four extensions go into one block with a two-byte total length, appended after
            // the compression methods.
            all_ext.AppendVector(ext_supp_ec,2);
            blob.Append(all_ext);
	}
    }
}
