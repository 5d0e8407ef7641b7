using System;

namespace Evneno.Email
{
    /// <summary>
    /// MD5 computation in the Init / Update / Final steps, handed on to the framework's MD5.
    /// </summary>
    internal class MD5Context
    {
        private System.Security.Cryptography.MD5 m_objMD5;

        public void MD5Init()
        {
            m_objMD5 = System.Security.Cryptography.MD5.Create();
        }

        public void MD5Update(byte[] input, uint nLength)
        {
            m_objMD5.TransformBlock(input, 0, (int)nLength, null, 0);
        }

        // Writes the 16-byte digest into the array it is given
        public void MD5Final(byte[] digest)
        {
            m_objMD5.TransformFinalBlock(new byte[0], 0, 0);
            Array.Copy(m_objMD5.Hash, digest, 16);
        }
    }
}
