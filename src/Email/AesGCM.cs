/*
 * Encrypts and decrypts with AES-GCM, using one ECB-mode AES encryptor as the raw block cipher.
 * Encrypt runs the counter keystream over the plaintext and then tags the resulting ciphertext.
 * Decrypt runs the same keystream over the ciphertext and recomputes the tag from that same
 * ciphertext. Both directions need only forward encryption, and each call builds its own encryptor
 * from the key.
 */
using System;
using System.Security.Cryptography;

namespace Evneno.Email
{
    /// <summary>
    /// AES in Galois/Counter Mode (NIST SP 800-38D) with a 96-bit IV and a 128-bit tag,
    /// over the framework's AES block cipher.
    /// </summary>
    internal static class AesGCM
    {
        public static void Encrypt(TlsBlob Key, TlsBlob IV, TlsBlob Plain, TlsBlob Aad, out TlsBlob Cipher, out TlsBlob Tag)
        {
            ICryptoTransform objAES = CreateAES(Key);
            Cipher = new TlsBlob(Counter(objAES, IV, Plain.m_pBuffer));
            Tag = ComputeTag(objAES, IV, Aad, Cipher);
        }

        // Returns 0 when the tag matches
        public static int Decrypt(TlsBlob Key, TlsBlob IV, TlsBlob Cipher, TlsBlob Aad, TlsBlob Tag, out TlsBlob Plain)
        {
            ICryptoTransform objAES = CreateAES(Key);
            // Plain is filled even when the tag differs, so it is usable only when the method
            // returns 0.
            Plain = new TlsBlob(Counter(objAES, IV, Cipher.m_pBuffer));
            return ComputeTag(objAES, IV, Aad, Cipher) != Tag ? 1 : 0;
        }

        private static ICryptoTransform CreateAES(TlsBlob Key)
        {
            RijndaelManaged objRijndaelManaged = new RijndaelManaged();
            objRijndaelManaged.Mode = CipherMode.ECB;
            objRijndaelManaged.Padding = PaddingMode.None;
            // ECB without padding turns each 16-byte TransformBlock into one plain AES block
            // encryption.
            return objRijndaelManaged.CreateEncryptor(Key.m_pBuffer, new byte[16]);
        }

        // GCTR starting at inc32(J0), J0 = IV || 0^31 || 1
        private static byte[] Counter(ICryptoTransform objAES, TlsBlob IV, byte[] input)
        {
            byte[] counter = new byte[16];
            byte[] stream = new byte[16];
            byte[] output = new byte[input.Length];

            Array.Copy(IV.m_pBuffer, counter, 12);
            // counter now holds J0. The increment below runs before the first block, so the
            // keystream starts at inc32(J0) and J0 itself stays free for the tag.
            counter[15] = 1;

            for (int i = 0; i < input.Length; i++)
            {
                if (i % 16 == 0)
                {
                    // Big-endian increment of the last four bytes only, carrying while a byte
                    // wraps to 0. For example, 00 00 00 FF becomes 00 00 01 00, and FF FF FF FF
                    // wraps to zero without touching the IV bytes.
                    for (int j = 15; j >= 12 && ++counter[j] == 0; j--) ;
                    objAES.TransformBlock(counter, 0, 16, stream, 0);
                }
                output[i] = (byte)(input[i] ^ stream[i % 16]);
            }
            return output;
        }

        // T = E(K, J0) xor GHASH(H, A || 0* || C || 0* || [len(A)]64 || [len(C)]64)
        private static TlsBlob ComputeTag(ICryptoTransform objAES, TlsBlob IV, TlsBlob Aad, TlsBlob Cipher)
        {
            // Rounds each part up to whole blocks, zero-padded by the fresh array. For example, 13
            // AAD bytes take 16 and 20 ciphertext bytes take 32, so data is 64 bytes and ends in
            // the bit lengths 104 and 160.
            int nAadLen = (Aad.Length + 15) / 16 * 16;
            int nCipherLen = (Cipher.Length + 15) / 16 * 16;
            byte[] data = new byte[nAadLen + nCipherLen + 16];
            Array.Copy(Aad.m_pBuffer, data, Aad.Length);
            Array.Copy(Cipher.m_pBuffer, 0, data, nAadLen, Cipher.Length);
            PutUInt64(data, nAadLen + nCipherLen, (ulong)Aad.Length * 8);
            PutUInt64(data, nAadLen + nCipherLen + 8, (ulong)Cipher.Length * 8);

            byte[] h = new byte[16];
            objAES.TransformBlock(new byte[16], 0, 16, h, 0);
            ulong nHHigh = GetUInt64(h, 0), nHLow = GetUInt64(h, 8);
            ulong nYHigh = 0, nYLow = 0;

            for (int p = 0; p < data.Length; p += 16)
            {
                ulong nXHigh = nYHigh ^ GetUInt64(data, p), nXLow = nYLow ^ GetUInt64(data, p + 8);
                ulong nVHigh = nHHigh, nVLow = nHLow;
                nYHigh = nYLow = 0;

                // Multiply in GF(2^128) with R = 11100001 || 0^120
                for (int i = 0; i < 128; i++)
                {
                    // Bit i of X counts from the most significant end. Each step shifts V right,
                    // multiplying it by x, and a bit shifted off the low end is reduced by 0xE1 in
                    // the top byte.
                    if ((((i < 64 ? nXHigh : nXLow) >> (63 - i % 64)) & 1) != 0)
                    {
                        nYHigh ^= nVHigh;
                        nYLow ^= nVLow;
                    }
                    bool bCarry = (nVLow & 1) != 0;
                    nVLow = (nVLow >> 1) | (nVHigh << 63);
                    nVHigh >>= 1;
                    if (bCarry)
                        nVHigh ^= 0xE100000000000000;
                }
            }

            byte[] j0 = new byte[16];
            byte[] tag = new byte[16];
            Array.Copy(IV.m_pBuffer, j0, 12);
            j0[15] = 1;
            objAES.TransformBlock(j0, 0, 16, tag, 0);

            PutUInt64(data, 0, nYHigh ^ GetUInt64(tag, 0));
            PutUInt64(data, 8, nYLow ^ GetUInt64(tag, 8));

            TlsBlob result = new TlsBlob();
            result.Append(data, 0, 16);
            return result;
        }

        private static ulong GetUInt64(byte[] buffer, int nOffset)
        {
            ulong nValue = 0;
            for (int i = 0; i < 8; i++)
                nValue = (nValue << 8) | buffer[nOffset + i];
            return nValue;
        }

        private static void PutUInt64(byte[] buffer, int nOffset, ulong nValue)
        {
            for (int i = 7; i >= 0; i--, nValue >>= 8)
                buffer[nOffset + i] = (byte)nValue;
        }
    }
}
