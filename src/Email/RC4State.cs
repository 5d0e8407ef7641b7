/*
 * Implements the RC4 stream cipher. Setup must run first: it resets the indices and builds a
 * 256-entry permutation from the key. Crypt then XORs the keystream into the data in place, so the
 * same call both encrypts and decrypts. The indices and permutation persist between Crypt calls,
 * so consecutive calls continue one keystream.
 */
namespace Evneno.Email
{
    class RC4State
    {
    	public void Setup(byte[] key)
    	{
            m_x = 0;
            m_y = 0;

            int i, j, k, tmp;

            int[] m = m_m;
            for (i = 0; i < 256; i++)
            {
                m[i] = i;
            }
            j = k = 0;
            for (i = 0; i < 256; i++)
            {
                tmp = m[i];
                // Key bytes are reused cyclically, and an empty key has no byte to read.
                j = ((j + tmp + key[k])) & 0xff;
                m[i] = m[j];
                m[j] = tmp;
                if (++k >= key.Length) k = 0;
            }
    	}
        public void Crypt(byte[] data)
    	{
    		int i;
            int x = m_x;
            int y = m_y;
            int tmp1;
            int tmp2;

            int[] m = m_m;
            for (i = 0; i < data.Length; i++)
            {
                x = (x + 1) & 0xff;
                tmp1 = m[x];
                y = (y + tmp1) & 0xff;
                m[x] = tmp2 = m[y];
                m[y] = tmp1;
                data[i] ^= (byte)m[(tmp1 + tmp2) & 0xff];
            }
            m_x = x;
            m_y = y;
    	}

        private int m_x;
        private int m_y;
        private int[] m_m = new int[256];
    }
}
