/*
 * Hands out random bytes from one shared BouncyCastle SecureRandom held by a single instance
 * created when the type loads; getInstance returns that instance, while newSecureRandom builds an
 * independent generator on each call.
 */
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Engines;

namespace Pridevio.Security
{
    public class SecureRandoms
    {
        private static volatile SecureRandoms instance = new SecureRandoms();
        private SecureRandom random = new SecureRandom();

        private SecureRandoms()
        {

        }

        public static SecureRandoms getInstance()
        {
            return instance;
        }

        public SecureRandom newSecureRandom()
        {
                return new SecureRandom();
       }




        public byte[] genBytes(int length)
        {
            byte[] bytes = new byte[length];
            random.NextBytes(bytes);
            return bytes;
        }

        public byte[] genBytesWithoutZero(int length)
        {
            byte[] bytes = new byte[length];
            random.NextBytes(bytes);
            for (int i = 0; i < bytes.Length; )
            {
                // Any zero byte is redrawn from the low 8 bits of NextInt until it is nonzero, so
                // every returned byte lies in 1–255.
                while (bytes[i] == 0)
                {
                    bytes[i] = (byte)random.NextInt();
                }
                i++;
            }
            return bytes;
        }


    }
}
