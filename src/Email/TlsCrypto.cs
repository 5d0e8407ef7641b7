/*
 * Implements two TlsKey record ciphers in CBC mode: one with Triple DES and 8-byte blocks, and one
 * with AES/Rijndael and 16-byte blocks. Init must run first, because it stores copies of the key
 * and IV that every later call reads. Encrypt appends TLS-style padding, encrypts, and replaces
 * m_objIV with the last ciphertext block. Decrypt does the same with the last block of its input,
 * so consecutive records chain in both directions. Decryption removes the trailing padding only
 * when every padding byte matches; otherwise the full plaintext is returned.
 */
using System.IO;
using System.Security.Cryptography;

namespace Evneno.Email
{
    class TlsTripleDES : TlsKey
    {
        /// <summary>
        /// Current CBC IV; Encrypt and Decrypt replace it after each record with the last block of
        /// that record's ciphertext.
        /// </summary>
        protected TlsBlob m_objIV;
        protected TlsBlob m_objKey;
        /// <summary>
        /// Created only by this class's Init, so Encrypt and Decrypt here need Init to have been
        /// called first.
        /// </summary>
        TripleDESCryptoServiceProvider m_obj3DES;

        public override void Init(TlsBlob Key, TlsBlob IV)
        {
            m_obj3DES = new TripleDESCryptoServiceProvider();
            m_objKey = new TlsBlob(Key);
            m_objIV = new TlsBlob(IV);
        }

        /// <summary>
        /// Data is passed by ref because the padding concatenation assigns a new blob to it.
        /// </summary>
        public override void Encrypt(ref TlsBlob Data)
        {
            m_obj3DES.Key = m_objKey.m_pBuffer;
            m_obj3DES.IV = m_objIV.m_pBuffer;
            m_obj3DES.Mode = CipherMode.CBC;
            m_obj3DES.Padding = PaddingMode.PKCS7;
            // The total added is cbPad + 1 bytes, each holding the value cbPad, which brings the
            // length to a multiple of 8. For example, length 13 gives 14 % 8 = 6, so cbPad = 2 and
            // three bytes of 2 are added, making 16. Length 15 gives cbPad = 8 and adds nine
            // bytes, making 24.
            int cbPad = 8 - (Data.Length + 1) % 8;
            TlsBlob objPad = new TlsBlob();
            objPad.Fill((byte)cbPad, cbPad + 1);
            Data = Data + objPad;
            ICryptoTransform objEncryptor = m_obj3DES.CreateEncryptor();
            byte[] pData = new byte[Data.Length];
            // The padded input is already a whole number of blocks, so TransformBlock encrypts all
            // of it and no final block is requested.
            objEncryptor.TransformBlock(Data.m_pBuffer, 0, Data.Length, pData, 0);
            Data.Set(pData);
            m_objIV.Set(Data.SubBlob(Data.Length - 8,8));
        }
        public override void Decrypt(ref TlsBlob Data)
        {
            m_obj3DES.Key = m_objKey.m_pBuffer;
            m_obj3DES.IV = m_objIV.m_pBuffer;
            m_obj3DES.Mode = CipherMode.CBC;
            m_obj3DES.Padding = PaddingMode.None;
            ICryptoTransform objDecryptor = m_obj3DES.CreateDecryptor();
            byte[] pData = objDecryptor.TransformFinalBlock(Data.m_pBuffer, 0, Data.Length);
            // The next IV is taken from the ciphertext input before Data is overwritten with
            // plaintext.
            m_objIV = Data.SubBlob(Data.Length - 8, 8);
            int cb = pData.Length;
            bool bCheck = true;
            int iptr = cb - 1;
            // The last byte holds the padding value p, and the block counts p + 1 bytes. For a
            // plaintext ending 02 02 02, count is 3 and all three bytes are checked. An empty
            // input would index -1 and throw.
            int count = pData[iptr] + 1;
            for (int i = iptr; i >= 0 && i > iptr - count; i--)
                if (pData[i] != (count - 1))
                {
                    bCheck = false;
                    break;
                }
            // Bytes are stripped only if each checked byte equals p and the claimed length fits.
            // If there is a mismatch, or count exceeds the data, nothing is removed.
            if (bCheck && count <= cb)
                cb -= count;
            TlsBlob objDecrypted = new TlsBlob();
            objDecrypted.Append(pData, 0, cb);
            Data.Set(objDecrypted);
        }

        public override void Encrypt12(TlsBlob Data)
        {
        }
        public override void Decrypt12(TlsBlob Data)
        {
        }
    }

    /// <summary>
    /// Inherits the IV and key fields but never creates m_obj3DES; every cipher method is
    /// overridden to use a fresh RijndaelManaged instead.
    /// </summary>
    class TlsAES : TlsTripleDES
    {
        public override void Init(TlsBlob Key, TlsBlob IV)
        {
            m_objKey = new TlsBlob(Key);
            m_objIV = new TlsBlob(IV);
        }
        public override void Encrypt(ref TlsBlob Data)
        {
            //padding
            int cbPad = 16 - (Data.Length + 1) % 16;
            TlsBlob objPad = new TlsBlob();
            objPad.Fill((byte)cbPad, cbPad + 1);
            Data = Data + objPad;
            using (RijndaelManaged objRijndaelManaged = new RijndaelManaged())
            {
                objRijndaelManaged.Key = m_objKey.m_pBuffer;
                objRijndaelManaged.IV = m_objIV.m_pBuffer;
                objRijndaelManaged.Mode = CipherMode.CBC;
                objRijndaelManaged.Padding = PaddingMode.None; //pad was already inserted
                ICryptoTransform objEncryptor = objRijndaelManaged.CreateEncryptor(objRijndaelManaged.Key, objRijndaelManaged.IV);
                using (MemoryStream objMemoryStream = new MemoryStream())
                {
                    using (CryptoStream objCryptoStream = new CryptoStream(objMemoryStream, objEncryptor, CryptoStreamMode.Write))
                    {
                        objCryptoStream.Write(Data.m_pBuffer, 0, Data.Length);
                        // The ciphertext is copied out while the crypto stream is still open. With
                        // PaddingMode.None and block-aligned input, no final padding block is
                        // added.
                        Data.Set(objMemoryStream.ToArray());
                    }
                }
            }
            m_objIV.Set(Data.SubBlob(Data.Length - 16, 16));
        }
        public override void Decrypt(ref TlsBlob Data)
        {
            // The last input block is captured before Data.Set replaces the ciphertext, because it
            // becomes the IV for the next record.
            TlsBlob ivNext = Data.SubBlob(Data.Length - 16, 16); //keep for next IV (which is next part of input)
            using (RijndaelManaged objRijndaelManaged = new RijndaelManaged())
            {
                objRijndaelManaged.Key = m_objKey.m_pBuffer;
                objRijndaelManaged.IV = m_objIV.m_pBuffer;
                objRijndaelManaged.Mode = CipherMode.CBC;
                objRijndaelManaged.Padding = PaddingMode.None;
                ICryptoTransform objDecryptor = objRijndaelManaged.CreateDecryptor(objRijndaelManaged.Key, objRijndaelManaged.IV);
                using (MemoryStream objMemoryStream = new MemoryStream(Data.m_pBuffer))
                {
                    using (CryptoStream objCryptoStream = new CryptoStream(objMemoryStream, objDecryptor, CryptoStreamMode.Read))
                    {
                        byte[] pData = new byte[Data.Length];
                        // The loop keeps reading until the buffer is full or Read returns 0, since
                        // a single Read may return fewer bytes than asked.
                        for (int nRead = 0, n = 1; nRead < pData.Length && n > 0; nRead += n)
                            n = objCryptoStream.Read(pData, nRead, pData.Length - nRead);
                        int cb = pData.Length;
                        bool bCheck = true;
                        int iptr = cb - 1;
                        int count = pData[iptr] + 1;
                        for (int i = iptr; i >= 0 && i > iptr - count; i--)
                            if (pData[i] != (count - 1))
                            {
                                bCheck = false;
                                break;
                            }
                        if (bCheck && count <= cb)
                            cb -= count;
                        TlsBlob objDecrypted = new TlsBlob();
                        objDecrypted.Append(pData, 0, cb);
                        Data.Set(objDecrypted);
                    }
                }
            }
            m_objIV = ivNext;
        }


        /// <summary>
        /// Unlike Encrypt, this adds no padding and leaves m_objIV unchanged. Data must therefore
        /// already be a whole number of 16-byte blocks, and each call uses the same IV unless
        /// m_objIV is set elsewhere. The caller's blob is changed in place through Set.
        /// </summary>
        public override void Encrypt12(TlsBlob Data)
        {
            using (RijndaelManaged objRijndaelManaged = new RijndaelManaged())
            {
                objRijndaelManaged.Key = m_objKey.m_pBuffer;
                objRijndaelManaged.IV = m_objIV.m_pBuffer;
                objRijndaelManaged.Mode = CipherMode.CBC;
                objRijndaelManaged.Padding = PaddingMode.None;
                ICryptoTransform objEncryptor = objRijndaelManaged.CreateEncryptor(objRijndaelManaged.Key, objRijndaelManaged.IV);
                using (MemoryStream objMemoryStream = new MemoryStream())
                {
                    using (CryptoStream objCryptoStream = new CryptoStream(objMemoryStream, objEncryptor, CryptoStreamMode.Write))
                    {
                        objCryptoStream.Write(Data.m_pBuffer, 0, Data.Length);
                        Data.Set(objMemoryStream.ToArray());
                    }
                }
            }
        }
        /// <summary>
        /// Decrypts and removes valid padding like Decrypt, but does not advance m_objIV to the
        /// last ciphertext block.
        /// </summary>
        public override void Decrypt12(TlsBlob Data)
        {
            using (RijndaelManaged objRijndaelManaged = new RijndaelManaged())
            {
                objRijndaelManaged.Key = m_objKey.m_pBuffer;
                objRijndaelManaged.IV = m_objIV.m_pBuffer;
                objRijndaelManaged.Mode = CipherMode.CBC;
                objRijndaelManaged.Padding = PaddingMode.None;
                ICryptoTransform objDecryptor = objRijndaelManaged.CreateDecryptor(objRijndaelManaged.Key, objRijndaelManaged.IV);
                using (MemoryStream objMemoryStream = new MemoryStream(Data.m_pBuffer))
                {
                    using (CryptoStream objCryptoStream = new CryptoStream(objMemoryStream, objDecryptor, CryptoStreamMode.Read))
                    {
                        byte[] pData = new byte[Data.Length];
                        for (int nRead = 0, n = 1; nRead < pData.Length && n > 0; nRead += n)
                            n = objCryptoStream.Read(pData, nRead, pData.Length - nRead);
                        int cb = pData.Length;
                        bool bCheck = true;
                        int iptr = cb - 1;
                        int count = pData[iptr] + 1;
                        for (int i = iptr; i >= 0 && i > iptr - count; i--)
                            if (pData[i] != (count - 1))
                            {
                                bCheck = false;
                                break;
                            }
                        if (bCheck && count <= cb)
                            cb -= count;
                        TlsBlob objDecrypted = new TlsBlob();
                        objDecrypted.Append(pData, 0, cb);
                        Data.Set(objDecrypted);
                    }
                }
            }
        }
    }
}
