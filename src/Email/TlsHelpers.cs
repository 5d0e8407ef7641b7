/*
 * Supplies the byte-level pieces of a TLS client: a SHA-1 engine (TlsSha), a byte-array wrapper
 * (TlsBlob) with concatenation, XOR, big-endian number packing, HMAC and the TLS pseudo-random
 * functions, a streaming hash container (TlsHash), and a cipher base class with an RC4 key. Data
 * moves as TlsBlob values; hash helpers return new blobs, the P_* functions chain HMAC calls until
 * enough bytes exist and then truncate, and PRF and PRF12 build on them. The certificate helpers
 * load DER bytes into X509Certificate2, check validity dates, and encrypt or verify with the RSA
 * public key, or check chain trust and the host name. TlsSha and TlsHash keep running state, so
 * all input must be added before the result is read.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;


namespace Evneno.Email
{
	#region TlsPort Helpers

	#region TlsSha
	/// <summary> 
	/// SHA-1 hash computation.
	/// </summary>
	internal	class	TlsSha
	{
		/// <summary>
		/// Five 32-bit chaining words; every compressed block adds into them, and Result reads them
		/// out as the digest.
		/// </summary>
		private uint[] H = new uint[5];

		/// <summary>
		/// Together with Length_High this forms a 64-bit count of message bits, which PadMessage
		/// writes into the final block.
		/// </summary>
		private uint Length_Low;
		private uint Length_High;
		/// <summary>
		/// Buffers up to 64 input bytes; Message_Block_Index is how many are filled, and reaching
		/// 64 triggers compression, which sets the index back to 0.
		/// </summary>
		private byte[] Message_Block = new byte[64]; 
		private int Message_Block_Index;
		/// <summary>
		/// Computed is set once padding has run; any later Input then sets Corrupted, and Corrupted
		/// makes Result return false until Reset.
		/// </summary>
		private bool Computed;
		private bool Corrupted;

		// Constructor
		public TlsSha()
		{
			Reset();
		}
        
		// Reset initial values
		public void Reset()
		{
			Length_Low = 0;
			Length_High = 0;
			Message_Block_Index = 0;

			// Standard SHA-1 starting values; they must be in place before any Input, which the
			// constructor ensures by calling Reset.
			H[0] = 0x67452301;
			H[1] = 0xEFCDAB89;
			H[2] = 0x98BADCFE;
			H[3] = 0x10325476;
			H[4] = 0xC3D2E1F0;

			Computed = false;
			Corrupted = false;
		}

		// Copy final hash into message_digest_array
		public bool Result(ref uint[] message_digest_array)
		{
			// A corrupted hash returns false and leaves the caller's array untouched.
			if (Corrupted)
			{
				return false;
			}
            
			// Padding is appended only on the first call, so calling Result again returns the same
			// digest instead of padding twice.
			if (!Computed)
			{
				PadMessage();
				Computed = true;
			}

			// The caller's array is written in place and must hold at least five elements.
			for(int i = 0; i < 5; i++)
			{
				message_digest_array[i] = H[i];
			}

			return true;            
		}

		// Return final hash as byte array
		public bool Result(out byte[] output)
		{            
			// The array is allocated before the check, so on failure the caller still receives 20
			// zero bytes.
			output = new byte[20];

			uint[] tmp = new uint[5];
				
			if (!Result(ref tmp))
				return false;

			for(int i = 0; i < 5; i++)
			{                    
				// On a little-endian machine GetBytes(0x67452301) gives 01 23 45 67, and reading
				// b1[3-j] writes 67 45 23 01, the big-endian order of a SHA-1 digest.
				byte[] b1 = BitConverter.GetBytes(tmp[i]);

				for (int j = 0; j < 4; j++)
					output[i * 4 + j] = b1[3-j];
			}
            
			return true;
		}        
		// Sent incoming message block to Input
		public void Input(byte[] message_array)
		{
			int length = message_array.Length;

			// An empty array leaves the state unchanged; a null array throws when Length is read.
			if (0 >= length)
			{
				return;
			}

			// Input after a result has been taken is refused and poisons the object until Reset.
			if (Computed || Corrupted)
			{
				Corrupted = true;
				return;
			}

			int message_array_index = 0;

			while (length-- > 0 && !Corrupted)
			{       
				Message_Block[Message_Block_Index++] = (byte)(message_array[message_array_index] & 0xFF);

				// uint addition wraps in the default unchecked context, so after 2^32 bits
				// Length_Low returns to 0 and the carry goes into Length_High; the mask on the
				// next line does not change a uint.
				Length_Low += 8;

				// Force it to 32 bits
				Length_Low &= 0xFFFFFFFF;

				if (Length_Low == 0)
				{
					Length_High++;
					Length_High &= 0xFFFFFFFF;

					// Length_High wrapping means more than 2^64 bits were fed, which the format
					// cannot record, so the hash is marked corrupted.
					if (Length_High == 0)
					{
						Corrupted = true;
					}
				}

				// A full block is compressed at once, so at most 64 bytes are ever buffered.
				if (Message_Block_Index == 64)
				{
					ProcessMessageBlock();
				}

				message_array_index++;                
			}
		}

		// Process message block, output hash in H object
		private void ProcessMessageBlock()
		{
			// One constant for each group of 20 rounds.
			uint[] constant = new uint[]{
											0x5A827999,
											0x6ED9EBA1,
											0x8F1BBCDC,
											0xCA62C1D6};
			int t;
			uint temp;
			uint[] W    = new uint[80];      

			/* Initialize the first 16 words in the array W */
			for(t = 0; t < 16; t++)
			{                                
				// Loads each word big-endian: block bytes 01 02 03 04 become 0x01020304.
				W[t] =  (uint)Message_Block[t * 4] << 24;				
				W[t] |=  (uint)Message_Block[t * 4 + 1] << 16;
				W[t] |=  (uint)Message_Block[t * 4 + 2] << 8;
				W[t] |=  Message_Block[t * 4 + 3];
			}

			// Expands the 16 message words to 80, each a rotate-left-by-one of four earlier words.
			for(t = 16; t < 80; t++)
			{                    
				W[t] = CircularShift(1,W[t-3] ^ W[t-8] ^ W[t-14] ^ W[t-16]);
			}

			uint A = H[0];
			uint B = H[1];
			uint C = H[2];
			uint D = H[3];
			uint E = H[4];

			// Rounds 0-19 use the choose function, 20-39 and 60-79 parity, and 40-59 majority;
			// sums wrap modulo 2^32, so the masks leave the values unchanged.
			for(t = 0; t < 20; t++)
			{
				temp =  CircularShift(5,A) + ((B & C) | ((~B) & D)) + E + W[t] + constant[0];
				temp &= 0xFFFFFFFF;
				E = D;
				D = C;
				C = CircularShift(30,B);

				B = A;
				A = temp;
			}

			for(t = 20; t < 40; t++)
			{
				temp = CircularShift(5,A) + (B ^ C ^ D) + E + W[t] + constant[1];
				temp &= 0xFFFFFFFF;                

				E = D;
				D = C;
				C = CircularShift(30,B);

				B = A;
				A = temp;
			}

			for(t = 40; t < 60; t++)
			{
				temp = CircularShift(5,A) + ((B & C) | (B & D) | (C & D)) + E + W[t] + constant[2];
				temp &= 0xFFFFFFFF;                

				E = D;
				D = C;
				C = CircularShift(30,B);
				B = A;
				A = temp;
			}

			for(t = 60; t < 80; t++)
			{
				temp = CircularShift(5,A) + (B ^ C ^ D) + E + W[t] + constant[3];
				temp &= 0xFFFFFFFF;                

				E = D;
				D = C;
				C = CircularShift(30,B);

				B = A;
				A = temp;
			}

			// Adding the round result into the chaining values lets each block build on every
			// earlier one.
			H[0] = (H[0] + A) & 0xFFFFFFFF;
			H[1] = (H[1] + B) & 0xFFFFFFFF;
			H[2] = (H[2] + C) & 0xFFFFFFFF;
			H[3] = (H[3] + D) & 0xFFFFFFFF;
			H[4] = (H[4] + E) & 0xFFFFFFFF;

			// Resetting the index lets Input and PadMessage refill the buffer from the start.
			Message_Block_Index = 0;
		}

		// Pad end of incoming message block correctly
		private void PadMessage()
		{
			// Padding needs one 0x80 byte plus 8 length bytes, so more than 55 buffered bytes
			// leaves no room. With 60 bytes: 0x80 goes at 60, zeros fill 61-63, that block is
			// compressed, and a second block gets zeros at 0-55 before the length.
			if (Message_Block_Index > 55)
			{
				Message_Block[Message_Block_Index++] = 0x80;
				while (Message_Block_Index < 64)
				{
					Message_Block[Message_Block_Index++] = 0;
				}

				ProcessMessageBlock();

				while (Message_Block_Index < 56)
				{
					Message_Block[Message_Block_Index++] = 0;
				}
			}
			else
			{
				// For the three bytes "abc", 0x80 goes at index 3 and zeros fill indexes 4 to 55.
				Message_Block[Message_Block_Index++] = 0x80;
				while (Message_Block_Index < 56)
				{
					Message_Block[Message_Block_Index++] = 0;
				}
			}

			// The bit count goes big-endian into bytes 56-63; for "abc" Length_Low is 24, so byte
			// 63 becomes 0x18.
			Message_Block[56] = (byte)((Length_High >> 24) & 0xFF);
			Message_Block[57] = (byte)((Length_High >> 16) & 0xFF);
			Message_Block[58] = (byte)((Length_High >> 8) & 0xFF);
			Message_Block[59] = (byte)( Length_High & 0xFF);

			Message_Block[60] = (byte)((Length_Low >> 24) & 0xFF);
			Message_Block[61] = (byte)((Length_Low >> 16) & 0xFF);
			Message_Block[62] = (byte)((Length_Low >> 8) & 0xFF);
			Message_Block[63] = (byte)( Length_Low & 0xFF);

			ProcessMessageBlock();
		}
        
		// Circular shift in bits
		private uint CircularShift(int bits, uint word)
		{
			// Rotates left by bits; 0x80000001 rotated by 1 gives 0x00000003. This class calls it
			// only with 1, 5 and 30.
			return ((((word) << (bits)) & 0xFFFFFFFF) 
				| (((word) & 0xFFFFFFFF)) >> (32-(bits)));
		}
	};
	#endregion

	#region TlsBlob
	/// <summary>
	///  Wrapper class around byte array. 
	///  Contains number of operators and functions for easy data manipulation.
	/// </summary>
	internal	class TlsBlob
	{
		/// <summary>
		/// Public and possibly null, which stands for an empty blob; Length then reports 0. Append
		/// replaces the array rather than growing it, so another holder of the old array does not
		/// see later bytes.
		/// </summary>
		public byte[] m_pBuffer;
            
		public	TlsBlob()
		{
			this.m_pBuffer = null;
		}
        
		/// <summary>
		/// Copies the input, so later changes to the caller's array do not reach the blob.
		/// </summary>
		public	TlsBlob(byte[] input)
		{
			m_pBuffer = new byte[input.Length];
			Array.Copy(input, m_pBuffer, input.Length);
		}
		public	TlsBlob(TlsBlob blob)
		{
			m_pBuffer = new byte[blob.m_pBuffer.Length];
			Array.Copy(blob.m_pBuffer, m_pBuffer, m_pBuffer.Length);
		}
        

		public	int	Length
		{
			get
			{
				if (m_pBuffer != null)
				{
                    return m_pBuffer.Length;
				}

				return 0;
			}
		}

		/// <summary>
		/// Bounds are checked against Length, so on a null buffer every index throws TlsException.
		/// </summary>
		public  byte this[int Index]
		{
			get
			{
				if (Index < 0 || Index >= this.Length)
				{
					throw new TlsException("Invalid index.",
						TlsExceptionType.memory,TlsExceptionLocation.tlsErrorIndex);
				}
                
				return m_pBuffer[Index];                
			}
			set
			{
				if (Index < 0 || Index >= this.Length)
				{
					throw new TlsException("Invalid index.",
						TlsExceptionType.memory,TlsExceptionLocation.tlsErrorIndex);
				}

				m_pBuffer[Index] = value;
			}
		}
        

		/// <summary>
		/// Replaces the buffer with Len zero bytes and discards the old content; allocation errors
		/// such as a negative Len come out as TlsException.
		/// </summary>
		public	void	Alloc(int Len)
		{             
			try
			{
                m_pBuffer = new byte[Len];
			}
			catch(Exception e)
			{
				throw new TlsException(e.Message,TlsExceptionType.memory,TlsExceptionLocation.tlsErrorAlloc);
			}            
		}        
        
		public void Append(TlsBlob blob)
		{ 
			Append(blob.m_pBuffer);
		}
        
		public void Append(byte[] buffer)
		{ 
			if (buffer == null)
				return;

			Append(buffer,0,buffer.Length);
		}

		public void Append(byte b)
		{ 
            byte[] pTmp = new byte[1];
			pTmp[0] = b;

			Append(pTmp);
		}
        
		public void Append(char c)
		{
			Append((byte)c);
		}
        
		/// <summary>
		/// Copies nLen bytes starting at nIndex; each call builds a new array of the combined size,
		/// and an empty blob simply takes the copied bytes.
		/// </summary>
		public void Append(byte[] buffer,int nIndex,int nLen)
		{   
			if (buffer == null)
				return;

			if (m_pBuffer == null)
			{                   
				m_pBuffer = new byte[nLen];                
				
				Array.Copy(buffer,nIndex,m_pBuffer,0,nLen);
				
				return;
			}            
			
			byte[] pTmp = new byte[m_pBuffer.Length + nLen];
			
			Array.Copy(m_pBuffer,pTmp,m_pBuffer.Length);

			Array.Copy(buffer,nIndex,pTmp,m_pBuffer.Length,nLen);

			m_pBuffer = pTmp;
		} 

		/// <summary>
		/// Appends the number big-endian in nBytes bytes: (0x0102, 2) adds 01 02 and (0x0102, 3)
		/// adds 00 01 02.
		/// </summary>
		public void Append(uint nNumber,int nBytes)
		{ 
			TlsBlob tmp = new TlsBlob();
			
			tmp.Alloc(nBytes);
			
			tmp.InsertNumber(nNumber,0,nBytes);
			
			this.Append(tmp);
		}           
        

		/// <summary>
		/// Writes a length-prefixed vector: a 3-byte blob with nLengthSize 2 becomes 00 03 and then
		/// the three bytes. A length too large for the prefix keeps only its low bytes, so 300 with
		/// one byte gives 0x2C.
		/// </summary>
		public void AppendVector(TlsBlob blob,int nLengthSize)
		{            
			TlsBlob tmp = new TlsBlob();
            
			tmp.Alloc(nLengthSize);
            
			tmp.InsertNumber((uint)blob.Length,0,nLengthSize);
            
			Append(tmp);
            
			Append(blob);
		}
        

		public void Set(TlsBlob blob)
		{
			this.Alloc(blob.Length);                        
			
			Copy(blob,0,0,blob.Length);			
		}        
        
		public void Set(byte[] bytes)
		{
			this.Alloc(bytes.Length);
			
			Array.Copy(bytes,0,m_pBuffer,0,bytes.Length);
		}


		/// <summary>
		/// Copies into the existing buffer without growing it, so both buffers must exist and the
		/// ranges must fit, or Array.Copy throws.
		/// </summary>
		public void Copy(TlsBlob blob,int nThisOffset,int nThatOffset,int nBytes)
		{            
			Array.Copy(blob.m_pBuffer,nThatOffset, this.m_pBuffer,nThisOffset,nBytes);
		}
        

		public void Fill(byte value,int nLen)
		{ 
			Alloc(nLen);            

			for (int i = 0; i < nLen; i++)
			{
				m_pBuffer[i] = value;
			}
		}
        

		/// <summary>
		/// Writes Value big-endian into nBytes bytes at nStart: 0x01020304 with nBytes 3 writes 02
		/// 03 04. For 8, the first four bytes are zeroed and the 32-bit value fills the rest; any
		/// other size must not exceed 4, the length of the GetBytes result.
		/// </summary>
		public void InsertNumber(uint Value,int nStart,int nBytes)
		{                
			byte[] pBytes;
		
			if (nBytes == 8)
			{
				m_pBuffer[nStart]     = m_pBuffer[nStart+1] 
				    = m_pBuffer[nStart+2] 
					= m_pBuffer[nStart+3] = 0;
				
				nStart += 4;
				nBytes -= 4;
			}
            
			pBytes = BitConverter.GetBytes(Value);

			for(int i = 0; i < nBytes; i++)
			{
				m_pBuffer[nStart + nBytes-i-1] = pBytes[i];
			}
		}
        

		/// <summary>
		/// The result takes blob1's length, so blob2 must be at least as long or the indexer throws
		/// TlsException.
		/// </summary>
		public static TlsBlob operator ^(TlsBlob blob1,TlsBlob blob2)
		{
			TlsBlob blob = new TlsBlob();
            
			blob.Alloc(blob1.Length);
            
			for(int i=0; i < blob1.Length; i++)
				blob[i] = (byte)(blob1[i] ^ blob2[i]);
            
			return blob;
		}
        
		/// <summary>
		/// Makes a new blob and leaves both operands unchanged; an empty operand adds nothing.
		/// </summary>
		public static TlsBlob operator +(TlsBlob blob1,TlsBlob blob2)
		{
			TlsBlob blob = new TlsBlob();
            
			blob.Append(blob1);
			blob.Append(blob2);
            
			return blob;
		}
        
		/// <summary>
		/// Compares contents byte by byte, counting a null blob2 as length 0. Equals and
		/// GetHashCode stay reference-based, so hashed collections treat two blobs with equal bytes
		/// as different keys.
		/// </summary>
		public static bool operator ==(TlsBlob blob1,TlsBlob blob2)
		{
			if (blob1.Length != (ReferenceEquals(blob2, null) ? 0 : blob2.Length))
				return false;
            
			for(int i=0; i < blob1.Length; i++)
			{
				if (blob1[i] != blob2[i])
					return false;
			}

			return true;
		}
        
		public static bool operator !=(TlsBlob blob1,TlsBlob blob2)
		{
			if (blob1.Length != (ReferenceEquals(blob2, null) ? 0 : blob2.Length))
				return true;
            
			for(int i=0; i < blob1.Length; i++)
			{
				if (blob1[i] != blob2[i])
					return true;
			}

			return false;
		}        
        
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}        
        
		public override bool Equals(Object obj)
		{
			return base.Equals(obj);
		}
        

		/// <summary>
		/// Reads nLength bytes big-endian: 01 02 gives 258. Only the low 32 bits survive, and a
		/// four-byte value with the top bit set comes out negative after the int cast.
		/// </summary>
		public int ReadNumber(int nOffset,int nLength)
		{
			uint nRes = 0;
			
			for(int i = 0; i < nLength; i++)
			{
				nRes = (uint)((nRes << 8) + m_pBuffer[nOffset + i]);
			}

			return (int)nRes;
		}
        
		/// <summary>
		/// Reverses the bytes in place; with an odd length the middle byte stays put.
		/// </summary>
		public void Reverse()
		{            
			int nTmp;
		
			for(int i = 0; i < (Length/2); i++)
			{
				nTmp = m_pBuffer[i];
		
				m_pBuffer[i] = m_pBuffer[Length-i-1];
		
				m_pBuffer[Length-i-1] = (byte)nTmp;
			}
		}
        

		/// <summary>
		/// Returns a copy of nLength bytes from nFrom; the range must lie inside this blob.
		/// </summary>
		public TlsBlob SubBlob(int nFrom,int nLength)
		{
			TlsBlob blob = new TlsBlob();
            
			blob.Alloc(nLength);
            
			blob.Copy(this,0,nFrom,nLength);
            
			return blob;
		}

		/// <summary>
		/// Uses a fresh TlsSha per call, so the 20-byte digest covers only this input.
		/// </summary>
		public static TlsBlob SHA(TlsBlob input)
		{
			byte[] pResult;

			TlsSha sha = new TlsSha();

			sha.Input(input.m_pBuffer);
			
			sha.Result(out pResult);

			TlsBlob tmp = new TlsBlob(pResult);
			
			return tmp;
		}

		/// <summary>
		/// Hashes the whole buffer in a single update and returns the 16-byte digest in a new blob.
		/// </summary>
		public static TlsBlob MD5(TlsBlob input)
		{
			byte[] pResult;						
			
			pResult = new byte[16];

			MD5Context ctx = new MD5Context();
			
			ctx.MD5Init();	
			
			ctx.MD5Update(input.m_pBuffer,(uint)input.m_pBuffer.Length);

			ctx.MD5Final(pResult);

			TlsBlob tmp = new TlsBlob(pResult);
			
			return tmp;
		}


		#region SHA256
		/// <summary>
		/// Add then Done on a fresh TlsSha256; the digest is read from its m_pBuffer.
		/// </summary>
		internal static TlsBlob SHA256(TlsBlob input)
		{
			TlsSha256 sha = new TlsSha256();
			sha.Add(input.m_pBuffer);
			sha.Done();

			TlsBlob result = new TlsBlob(sha.m_pBuffer);

			return result;
		}
		#endregion

		/// <summary>
		/// HMAC with a 64-byte block: a longer key is hashed first, and a shorter one, including
		/// that 20-byte hash, is padded with zeros to 64. The result is SHA(K^0x5C.. + SHA(K^0x36..
		/// + message)), always 20 bytes.
		/// </summary>
		public static TlsBlob	HMAC_SHA(TlsBlob key,TlsBlob	message)
		{
			TlsBlob ak = new TlsBlob(key);
			
			if (ak.Length > 64)
			{
				ak = TlsBlob.SHA(ak);
			}
			
			if (ak.Length < 64)
			{
				TlsBlob tmp = new TlsBlob();
				tmp.Fill(0,64-ak.Length);
				ak += tmp; 
			}

			TlsBlob p5c = new TlsBlob();
			
			p5c.Fill(0x5C,64);

			TlsBlob p36 = new TlsBlob();
			
			p36.Fill(0x36,64);
			
			return TlsBlob.SHA((ak ^ p5c) + TlsBlob.SHA((ak ^ p36) + message));
		}
        

		/// <summary>
		/// Same construction as HMAC_SHA with MD5, giving 16 bytes; a key over 64 bytes shrinks to
		/// 16 before padding.
		/// </summary>
		public static TlsBlob HMAC_MD5(TlsBlob key,TlsBlob message)
		{
            TlsBlob ak = new TlsBlob(key);
            
			if (ak.Length > 64)
			{
				ak = TlsBlob.MD5(ak);
			}

			if (ak.Length < 64)
			{
				TlsBlob tmp = new TlsBlob();
				tmp.Fill(0,64-ak.Length);
				ak += tmp; 
			}

			TlsBlob p5c = new TlsBlob();
			
			p5c.Fill(0x5C,64);

			TlsBlob p36 = new TlsBlob();
			
			p36.Fill(0x36,64);
			
			return TlsBlob.MD5((ak ^ p5c) + TlsBlob.MD5((ak ^ p36) + message));
		}		

		/// <summary>
		/// Same construction with SHA-256, whose 64-byte block matches the padding used here; the
		/// output is 32 bytes.
		/// </summary>
		public static TlsBlob HMAC_SHA256(TlsBlob key,TlsBlob message)
		{
			TlsBlob ak = new TlsBlob(key);

			if (ak.Length > 64)
			{
				ak = TlsBlob.SHA256(ak);
			}
			
			if (ak.Length < 64)
			{
				TlsBlob tmp = new TlsBlob();
				tmp.Fill(0,64-ak.Length);
				ak += tmp; 
			}

			TlsBlob p5c = new TlsBlob();
			
			p5c.Fill(0x5C,64);

			TlsBlob p36 = new TlsBlob();
			
			p36.Fill(0x36,64);

			return TlsBlob.SHA256((ak ^ p5c) + TlsBlob.SHA256((ak ^ p36) + message));
		}

		/// <summary>
		/// Expands secret and seed: A starts as HMAC(secret, seed), each pass appends HMAC(secret,
		/// A + seed) and then moves A to HMAC(secret, A). For 48 bytes, three 20-byte passes give
		/// 60 bytes, cut to the first 48.
		/// </summary>
		public static TlsBlob P_SHA(TlsBlob secret,TlsBlob seed,int dwDesiredLength)
		{
			TlsBlob result = new TlsBlob();
			
			TlsBlob A = HMAC_SHA(secret,seed);

			while(result.Length < dwDesiredLength)
			{
				result += TlsBlob.HMAC_SHA(secret,A+seed);
				A = TlsBlob.HMAC_SHA(secret,A);
			}

			TlsBlob tmp = new TlsBlob();
			tmp.Alloc(dwDesiredLength);
			tmp.Copy(result,0,0,dwDesiredLength);
			
			return tmp;
		}
        
		/// <summary>
		/// With 16-byte blocks, 48 requested bytes take exactly three passes and nothing is cut.
		/// </summary>
		public static TlsBlob P_MD5(TlsBlob secret,TlsBlob seed,int dwDesiredLength)
		{
			TlsBlob result  = new TlsBlob();
			
			TlsBlob A = HMAC_MD5(secret,seed);

			while(result.Length < dwDesiredLength)
			{
				result += TlsBlob.HMAC_MD5(secret,A+seed);

				A = TlsBlob.HMAC_MD5(secret,A);
			}

			TlsBlob tmp = new TlsBlob();
			tmp.Alloc(dwDesiredLength);
			tmp.Copy(result,0,0,dwDesiredLength);

            return tmp;
		}

		/// <summary>
		/// With 32-byte blocks, 48 requested bytes take two passes, and 64 bytes are cut to 48.
		/// </summary>
		public static TlsBlob P_SHA256(TlsBlob secret,TlsBlob seed,int dwDesiredLength)
		{
			TlsBlob result = new TlsBlob();
			
			TlsBlob A = HMAC_SHA256(secret,seed);

			while(result.Length < dwDesiredLength)
			{
				result += TlsBlob.HMAC_SHA256(secret,A+seed);
				
				A = TlsBlob.HMAC_SHA256(secret,A);
			}

			TlsBlob tmp = new TlsBlob();
			
			tmp.Alloc(dwDesiredLength);
			
			tmp.Copy(result,0,0,dwDesiredLength);

			return tmp;
		}

		/// <summary>
		/// Splits the secret into two halves that share the middle byte when the length is odd: a
		/// 48-byte secret gives bytes 0-23 and 24-47, while a 5-byte secret gives bytes 0-2 and
		/// 2-4. The MD5 and SHA-1 expansions of label + seed are both exactly dwDesiredLength long,
		/// so the XOR lines up.
		/// </summary>
		public static TlsBlob PRF(TlsBlob secret,string szLabel,TlsBlob seed,int dwDesiredLength)
		{			
			TlsBlob secret1 = new TlsBlob();
			TlsBlob secret2 = new TlsBlob();

			int secretLength  = secret.Length/2 + secret.Length%2;
			int secret2Offset = secret.Length/2;

			secret1.Alloc(secretLength);
			secret2.Alloc(secretLength);

			secret1.Copy(secret,0,0				  ,secretLength);
			secret2.Copy(secret,0,secret2Offset,secretLength);
            
			
			// The label bytes go in front of the seed; for ASCII labels UTF-8 gives the same bytes
			// as ASCII.
			TlsBlob label = new TlsBlob(System.Text.Encoding.UTF8.GetBytes(szLabel));

			return TlsBlob.P_MD5(secret1,label+seed,dwDesiredLength) ^ TlsBlob.P_SHA(secret2,label+seed,dwDesiredLength);
		}

		/// <summary>
		/// Uses the whole secret in a single SHA-256 expansion of label + seed, without splitting
		/// it.
		/// </summary>
		public static TlsBlob PRF12(TlsBlob secret,string szLabel,TlsBlob seed,int dwDesiredLength)
		{			
			TlsBlob label = new TlsBlob(System.Text.Encoding.UTF8.GetBytes(szLabel));

			return P_SHA256(secret, label + seed, dwDesiredLength);
		}
        
		/// <summary>
		/// Makes 32 random bytes and then overwrites the first four with the current UTC seconds
		/// since 1970, big-endian.
		/// </summary>
		public static TlsBlob Random()
		{
			RandomNumberGenerator rand = RandomNumberGenerator.Create();

			TlsBlob blob = new TlsBlob();
			blob.Alloc(32);
					
			rand.GetBytes(blob.m_pBuffer);	
			rand.Dispose();

			DateTime dt1970 = new DateTime(1970,1,1,0,0,0,0);
			TimeSpan span = DateTime.Now.ToUniversalTime() - dt1970;
			// Convert.ToUInt32 rounds the fractional seconds to the nearest whole number.
			uint time = Convert.ToUInt32(Math.Abs(span.TotalSeconds)); 
			blob.InsertNumber(time,0,4);

			return blob;
		}

		/// <summary>
		/// Every byte of the result is random; no time prefix is written.
		/// </summary>
		public static TlsBlob Random12(int size)
		{
			RandomNumberGenerator rand = RandomNumberGenerator.Create();

			TlsBlob blob = new TlsBlob();
			blob.Alloc(size);
					
			rand.GetBytes(blob.m_pBuffer);	
			rand.Dispose();
								
			return blob;
		}

		/// <summary>
		/// Loads the DER certificate, rejects it outside its validity window, and encrypts Data
		/// with the RSA public key. The output is a vector with a 2-byte length prefix ahead of the
		/// ciphertext.
		/// </summary>
		public static TlsBlob EncryptWithCert(TlsBlob Cert,TlsBlob Data)
		{	
			X509Certificate2 certificate;
			try
			{
				certificate = new X509Certificate2(Cert.m_pBuffer);
			}
			catch(Exception e)
			{
				throw new TlsException(e.Message,TlsExceptionType.cryptoapi,TlsExceptionLocation.tlsErrorCertContext);
			}
			// NotBefore and NotAfter are reported in local time, so they are compared with local
			// DateTime.Now.
			DateTime now = DateTime.Now;

			if (certificate.NotBefore > now)
			{
				throw new TlsException("The server certificate is not yet valid.",
					TlsExceptionType.tls,TlsExceptionLocation.tlsErrorCertValid1);				
			}

			if (certificate.NotAfter < now)
			{
				throw new TlsException("The server certificate has expired.",
					TlsExceptionType.tls,TlsExceptionLocation.tlsErrorCertValid2);				
			}
            
			// A certificate whose key is not RSA fails this cast with InvalidCastException, which
			// is not wrapped in TlsException.
			RSA key = (RSA)certificate.PublicKey.Key;
			
			RSAParameters parameters = key.ExportParameters(false);

			// Only the modulus and exponent are imported into a new provider, which is all a
			// public-key operation needs.
			RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();

			RSAParameters rsaParameters = new RSAParameters();

			rsaParameters.Exponent = parameters.Exponent;
			rsaParameters.Modulus = parameters.Modulus;

			rsa.ImportParameters(rsaParameters);

			byte[] blob = null;

			try
			{
				// Passing false selects PKCS#1 v1.5 padding instead of OAEP.
				blob = rsa.Encrypt(Data.m_pBuffer,false);
			}
			catch(Exception e)
			{
				throw new TlsException(e.Message,TlsExceptionType.cryptoapi,TlsExceptionLocation.tlsErrorEncrypt);
			}
			TlsBlob result = new TlsBlob(blob);
			TlsBlob final = new TlsBlob();
			final.AppendVector(result,2);

			return final;
		}

		/// <summary>
		/// Runs the same certificate checks as EncryptWithCert, hashes Data with SHA-256 or SHA-1
		/// according to the flag, and checks Signature against that hash with the matching OID. A
		/// mismatch returns false; parse and date failures throw.
		/// </summary>
		public static bool VerifySignature(TlsBlob Cert, TlsBlob Data,TlsBlob Signature,bool bSigSHA256)
		{
			X509Certificate2 certificate;
			try
			{
				certificate = new X509Certificate2(Cert.m_pBuffer);
			}
			catch(Exception e)
			{
				throw new TlsException(e.Message,TlsExceptionType.cryptoapi,TlsExceptionLocation.tlsErrorCertContext);
			}
			DateTime now = DateTime.Now;

			if (certificate.NotBefore > now)
			{
				throw new TlsException("The server certificate is not yet valid.", TlsExceptionType.tls,TlsExceptionLocation.tlsErrorCertValid1);				
			}
			if (certificate.NotAfter < now)
			{
				throw new TlsException("The server certificate has expired.",TlsExceptionType.tls,TlsExceptionLocation.tlsErrorCertValid2);				
			}
			TlsBlob blob = bSigSHA256 ? TlsBlob.SHA256(Data) : TlsBlob.SHA(Data);
			RSA key = (RSA)certificate.PublicKey.Key;
			
			RSAParameters parameters = key.ExportParameters(false);
			RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
			RSAParameters rsaParameters = new RSAParameters();
			rsaParameters.Exponent = parameters.Exponent;
			rsaParameters.Modulus = parameters.Modulus;
			rsa.ImportParameters(rsaParameters);
			return rsa.VerifyHash(blob.m_pBuffer,bSigSHA256 ? CryptoConfig.MapNameToOID("SHA256") : CryptoConfig.MapNameToOID("SHA1"), Signature.m_pBuffer);
		}

		// The server's certificate must chain to a trusted root and name the host (RFC 6125):
		// a DNS name or IP address of its subjectAltName, or without one its common name
		public static void ValidateCertificate(TlsBlob[] Certs, string strHost)
		{
			// Certs[0] is the end certificate; later entries up to the first null go into
			// ExtraStore as possible intermediates, and Build also uses the machine's trust store.
			// Revocation is not checked.
			X509Certificate2 certificate = new X509Certificate2(Certs[0].m_pBuffer);
			X509Chain chain = new X509Chain();
			chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
			for (int i = 1; i < Certs.Length && !ReferenceEquals(Certs[i], null); i++)
				chain.ChainPolicy.ExtraStore.Add(new X509Certificate2(Certs[i].m_pBuffer));
			if (!chain.Build(certificate))
				throw new TlsException("The server certificate is not trusted.", TlsExceptionType.tls, TlsExceptionLocation.tlsErrorCertContext);

			System.Net.IPAddress address;
			// Whether the host parses as an IP address decides whether iPAddress or DNS name
			// entries are matched.
			bool bIP = System.Net.IPAddress.TryParse(strHost, out address);
			foreach (X509Extension extension in certificate.Extensions)
			{
				if (extension.Oid.Value != "2.5.29.17")
					continue;
				// SEQUENCE of GeneralName: [2] dNSName, [7] iPAddress
				byte[] b = extension.RawData;
				// Skips the outer SEQUENCE header: a short length takes one byte, and a long form
				// such as 30 82 01 0A takes two more, so the entries start at offset 4.
				int p = b[1] > 0x80 ? 2 + (b[1] & 0x7F) : 2;
				while (p < b.Length)
				{
					// Reads each entry's tag and DER length and skips its content by that length;
					// context tags [2] and [7] appear as 0x82 and 0x87.
					int nTag = b[p++], nLen = b[p++];
					if (nLen > 0x80)
					{
						int nBytes = nLen & 0x7F;
						for (nLen = 0; nBytes > 0; nBytes--)
							nLen = (nLen << 8) | b[p++];
					}
					// The raw value is ASCII text for a DNS name and 4 or 16 address bytes for an
					// IP.
					byte[] value = new byte[nLen];
					Array.Copy(b, p, value, 0, nLen);
					p += nLen;
					if (nTag == 0x82 && !bIP && MatchesHost(Encoding.ASCII.GetString(value), strHost))
						return;
					if (nTag == 0x87 && bIP && address.Equals(new System.Net.IPAddress(value)))
						return;
				}
				// Reached only after every subjectAltName entry failed to match; once that
				// extension is present, the common name is never consulted.
				throw new TlsException("The server certificate does not name " + strHost + ".", TlsExceptionType.tls, TlsExceptionLocation.tlsErrorCertContext);
			}
			// Without a subjectAltName an IP host always fails, and a DNS host is compared with
			// the subject's simple name.
			if (bIP || !MatchesHost(certificate.GetNameInfo(X509NameType.SimpleName, false), strHost))
				throw new TlsException("The server certificate does not name " + strHost + ".", TlsExceptionType.tls, TlsExceptionLocation.tlsErrorCertContext);
		}

		// A wildcard stands for the whole first label only
		private static bool MatchesHost(string strName, string strHost)
		{
			// For the name "*.example.com" the host "mail.example.com" becomes "*.example.com" and
			// matches, while "a.b.example.com" becomes "*.b.example.com" and does not. A host with
			// no dot, or one that starts with a dot, is compared unchanged.
			if (strName.StartsWith("*.") && strHost.IndexOf('.') > 0)
				strHost = "*" + strHost.Substring(strHost.IndexOf('.'));
			return string.Compare(strName, strHost, StringComparison.OrdinalIgnoreCase) == 0;
		}
        
		/// <summary>
		/// Two uppercase hex digits per byte: {0x0A, 0xFF} gives "0AFF"; an empty blob gives an
		/// empty string.
		/// </summary>
		public override string ToString()
		{
            if (m_pBuffer == null)
				 return "";

			StringBuilder sb = new StringBuilder();

			for(int i = 0; i < m_pBuffer.Length; i++)
			{
				sb.Append(String.Format("{0:X02}",m_pBuffer[i]));
			}
			
			return sb.ToString();
		}
        

		/// <summary>
		/// Drops spaces, keeps the low byte of each other character, and decodes them in pairs: "0a
		/// 1B" gives 0x0A 0x1B. It needs an even number of non-space characters, or the last pair
		/// reads past the end.
		/// </summary>
		internal void FillHex(string szStr)
		{
			int nLen = szStr.Length;
			
			TlsBlob tmp = new TlsBlob();
			
			for(int i=0; i < nLen;i++)
			{                
				if (szStr[i] != ' ')
				{
					tmp.Append((uint)szStr[i],1);
				}
			}

			m_pBuffer = new byte[tmp.Length/2];
            
			for(int i=0; i < tmp.Length;i+=2)
			{
				uint top    = (uint)tmp.m_pBuffer[i];
				uint bottom = (uint)tmp.m_pBuffer[i+1];
                
				if (top >= 97 && top <= 102)
					top = (uint)(10 + top - 97);
				else
					if (top >= 65 && top <= 70)
						top = (uint)(10 +top - 65);
				else
					top = (uint)(top - 48);

				if (bottom >= 97 && bottom <= 102)
					bottom = (uint)(10 + bottom - 97);
				else
					if (bottom >= 65 && bottom <= 70)
						bottom = (uint)(10 +bottom - 65);
					else
						bottom = (uint)(bottom - 48);
                
				m_pBuffer[i/2] = (byte)(top*16 + bottom);
			}

		}                 
	};

	#endregion

	#region TlsHash
	/// <summary>
	/// Wrapper class around MD5 and SHA helper classes.
	/// Used as a container for hash data.
	/// </summary>
	internal	class	TlsHash : TlsBlob
	{
		/// <summary>
		/// Chosen once in the constructor. In SHA mode m_pBuffer stays null until Done, while MD5
		/// mode allocates its 16 bytes up front because MD5Final writes into the existing array.
		/// </summary>
		private bool	m_bSHA;

		private TlsSha m_objSHA;		
		private MD5Context m_context;		

		// Constructor, select appropriate algorithm.
		public TlsHash(bool bSha)
		{
			m_bSHA = bSha;

			if (bSha == true)
			{
				m_objSHA = new TlsSha();
			}
			else
			{
				this.Alloc(16); //MD5 is 16 bytes

				m_context = new MD5Context();
				m_context.MD5Init();
			}
		}

		// Input data.
		public void Add(TlsBlob data)
		{
			if (m_bSHA)
			{
				m_objSHA.Input(data.m_pBuffer);
			}
			else
			{
				m_context.MD5Update(data.m_pBuffer,(uint)data.Length);
			}
		}

		// Finish data input and get hash as byte array in m_pBUffer.
		public void Done()
		{
			// Stores the digest in this blob and restarts the engine, so the same object can hash
			// a new message. In MD5 mode the next Done overwrites the same array in place, while
			// SHA mode assigns a new 20-byte array.
			if (m_bSHA)
			{
				m_objSHA.Result(out m_pBuffer);

				m_objSHA.Reset();
			}
			else
			{
				m_context.MD5Final(m_pBuffer);
                
				m_context.MD5Init();
			}
		}
	};
	#endregion

	#region TlsKey
	/// <summary>
	/// Base class for RC4, 3DES, and so on...
	/// Override the encrypt and decrypt methods.
	/// </summary>
	internal abstract class	TlsKey
	{
		/// <summary>
		/// Init must run before any encryption or decryption; the ref methods may hand back a
		/// different blob, while the 12 variants receive the blob directly.
		/// </summary>
		public abstract	void	Init(TlsBlob Key, TlsBlob IV);
		public abstract	void	Encrypt(ref	TlsBlob	Data);
		public abstract	void	Decrypt(ref	TlsBlob	Data);

		public abstract void    Encrypt12(TlsBlob Data);
		public abstract void    Decrypt12(TlsBlob Data);
	};
	#endregion

	#region TlsRC4
	/// <summary> RC4 stream cipher key. </summary>
	internal	class	TlsRC4 : TlsKey
	{
		/// <summary>
		/// The keystream position persists between calls, so records must be processed in order;
		/// Init ignores IV.
		/// </summary>
		private RC4State m_state = new RC4State();
       
		public override	void	Init(TlsBlob Key, TlsBlob IV)
		{           
			m_state.Setup(Key.m_pBuffer);
		}

		public override	void	Encrypt(ref	TlsBlob	Data)
		{
			// Encrypts the bytes in place inside Data's existing array.
			m_state.Crypt(Data.m_pBuffer);
		}

		public override	void	Decrypt(ref	TlsBlob	Data)
		{
			// An RC4 stream cipher XORs with the same keystream both ways, so decrypting is the
			// same operation as encrypting.
			Encrypt(ref Data);
		}
        
		public override void Encrypt12(TlsBlob Data)
		{
		}
		
		public override void Decrypt12(TlsBlob Data)
		{
		}
	};
	#endregion

	#endregion
}
