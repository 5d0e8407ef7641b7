/*
 * Bundles one cipher suite's numeric code with its cipher and MAC algorithms and the sizes its key
 * setup needs.
 */
using System;

namespace Evneno.Email
{
	class TlsCipherSpec
	{
		public UInt16 m_nCode;
		public TlsCipherAlgorithm m_nCipher;
		public TlsMacAlgorithm m_nMac;
		public Int32 m_nKeySize;
		public Int32 m_nMaterialKeySize;
		public Int32 m_nIVSize;
		/// <summary>
		/// Stores each argument as given, with no range checks.
		/// </summary>
		public TlsCipherSpec( UInt16 code, TlsCipherAlgorithm cipher, TlsMacAlgorithm mac, Int32 keysize, Int32 mkeysize, Int32 ivsize )
		{
			m_nCode = code;
			m_nCipher = cipher;
			m_nMac = mac;
			m_nKeySize = keysize;
			m_nMaterialKeySize = mkeysize;
			m_nIVSize = ivsize;
		}

	}
}
