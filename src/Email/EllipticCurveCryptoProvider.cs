/*
 * Generates elliptic curve key pairs and computes Diffie-Hellman shared secrets on a curve chosen
 * by name, using point multiplication from the calculator. make_key and shared_secret wrap the
 * BigInteger and point methods with fixed 32-byte big-endian buffers. BigInteger produces
 * little-endian bytes, so each wrapper copies values into place and then reverses the buffer. The
 * public key buffer holds X in bytes 0–31 and Y in bytes 32–63, which is the layout shared_secret
 * reads back.
 */
using System;
using System.Numerics;
using System.Text;

namespace Evneno.Email
{
    public class EllipticCurveCryptoProvider
    {
        /// <summary>
        /// Curve parameters; MakeKeyPair uses the generator point G and the bit length.
        /// </summary>
        private readonly EllipticCurve _curve;
        /// <summary>
        /// Built from the same curve and does all the scalar multiplication.
        /// </summary>
        private readonly EllipticCurveCalculator _calculator;

        public EllipticCurveCryptoProvider(string curveName)
        {
            _curve = EllipticCurveFactory.Create(curveName);
            _calculator = new EllipticCurveCalculator(_curve);
        }

        /// <summary>
        /// Reverses the array in place by swapping mirrored pairs. In an odd-length array the
        /// middle byte stays where it is.
        /// </summary>
        private void Reverse(byte[] array)
        {
            int len = array.Length / 2;
            for (int i = 0; i < len; i++)
            {
                byte temp = array[i];
                array[i] = array[2 * len - 1 - i];
                array[2 * len - 1 - i] = temp;
            }
        }

        public void make_key(byte[] publicKey, byte[] privateKey)
        {
            BigInteger privKey;
            EllipticCurvePoint pubKey;

            // Zero-filling first means a short ToByteArray result leaves leading zeros after the
            // reversal. For example, a 31-byte X gives publicKey[0] == 0.
            for (int i = 0; i < privateKey.Length; i++) privateKey[i] = 0;
            for (int i = 0; i < publicKey.Length; i++) publicKey[i] = 0;

            MakeKeyPair(out privKey, out pubKey);
            byte[] x = pubKey.X.ToByteArray();
            byte[] y = pubKey.Y.ToByteArray();
            byte[] z = privKey.ToByteArray();

            // ToByteArray may add a 33rd sign byte, so at most 32 bytes are copied.
            System.Array.Copy(z, privateKey, z.Length > 32 ? 32 : z.Length);
            Reverse(privateKey);

            // Y goes into the low half and X into the high half in little-endian order. Reversing
            // the 64-byte array turns this into X then Y, each big-endian.
            System.Array.Copy(y, publicKey, y.Length > 32 ? 32 : y.Length);
            System.Array.Copy(x, 0, publicKey, 32, x.Length > 32 ? 32 : x.Length);
            Reverse(publicKey);
        }

        public byte[] shared_secret(byte[] publicKey, byte[] privateKey)
        {
            byte[] privateKeyCopy = new byte[privateKey.Length + 1];
            System.Array.Copy(privateKey, privateKeyCopy, privateKey.Length);
            Reverse(privateKeyCopy);
            BigInteger myPriv = new BigInteger(privateKeyCopy);

            byte[] publicKeyCopy = new byte[publicKey.Length];
            System.Array.Copy(publicKey, publicKeyCopy, publicKeyCopy.Length);
            // Reversing the received X-then-Y big-endian buffer restores the Y-then-X
            // little-endian layout written by make_key.
            Reverse(publicKeyCopy);

            // The 33rd zero byte keeps each coordinate non-negative. Without it, a coordinate
            // whose top byte is 0x80 or higher would be read as negative.
            byte[] xArr = new byte[33];
            byte[] yArr = new byte[33];

            System.Array.Copy(publicKeyCopy, 0, yArr, 0, 32);
            System.Array.Copy(publicKeyCopy, 32, xArr, 0, 32);

            EllipticCurvePoint otherPubKey = new EllipticCurvePoint(new BigInteger(xArr), new BigInteger(yArr));

            EllipticCurvePoint secret = DeriveSharedSecret(myPriv, otherPubKey);

            // Only the X coordinate of the product point is returned, as 32 big-endian bytes.
            byte[] sharedSecret = new byte[32];
            byte[] x = secret.X.ToByteArray();
            System.Array.Copy(x, sharedSecret, x.Length > 32 ? 32 : x.Length);
            Reverse(sharedSecret);

            return sharedSecret;
        }

        public void MakeKeyPair(out BigInteger privateKey, out EllipticCurvePoint publicKey)
        {
            // For a 256-bit curve, this is 32 random bytes.
            int len = _curve.LengthInBits / 8;
            
            System.Security.Cryptography.RandomNumberGenerator rand = System.Security.Cryptography.RandomNumberGenerator.Create();
            byte[] buf = new byte[len];

            /*
             * Get random data to serve as private key.
             */
            rand.GetBytes(buf);
            rand.Dispose();

            // The extra trailing zero byte makes the little-endian BigInteger non-negative.
            byte[] tmp = new byte[buf.Length + 1];
            System.Array.Copy(buf, tmp, buf.Length);

            privateKey = new BigInteger(tmp);

            /*
             * Calculate the public key by performing an elliptic curve point
             * multiplication in the underlying group.
             */
            publicKey = _calculator.ScalarMult(privateKey, _curve.G);
        }

        public EllipticCurvePoint DeriveSharedSecret(BigInteger myPrivateKey, EllipticCurvePoint otherPartyPublicKey)
        {
            EllipticCurvePoint res = _calculator.ScalarMult(myPrivateKey, otherPartyPublicKey);
            return res;
        }

        /// <summary>
        /// Writes the input bytes in reverse order into a fixed-length array. Zeros fill the front
        /// when the input is short, and extra input bytes are ignored. For example, {1,2} with
        /// length 4 gives {0,0,2,1}.
        /// </summary>
        private byte[] CopyReversedBytesToBytes(byte[] inputBytes, int outputBytesLength)
        {
            byte[] result = new byte[outputBytesLength];

            for (int i = outputBytesLength - 1, j = 0; i > -1; i--, j++)
            {
                if (j < inputBytes.Length)
                    result[i] = inputBytes[j];
                else
                    result[i] = 0; // add missing zeroes if any
            }

            return result;
        }
    }
}
