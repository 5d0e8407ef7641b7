namespace Evneno.Email
{
    /// <summary>
    /// SHA-256 hash container: Done() leaves the digest in m_pBuffer and starts afresh for the next Add.
    /// </summary>
    internal class TlsSha256 : TlsBlob
    {
        private System.Security.Cryptography.SHA256 m_objSHA256 = System.Security.Cryptography.SHA256.Create();

        public void Add(byte[] data)
        {
            m_objSHA256.TransformBlock(data, 0, data.Length, null, 0);
        }

        public void Add(TlsBlob data)
        {
            Add(data.m_pBuffer);
        }

        public void Done()
        {
            m_objSHA256.TransformFinalBlock(new byte[0], 0, 0);
            m_pBuffer = m_objSHA256.Hash;
            m_objSHA256.Initialize();
        }
    }
}
