/*
 * Exercises the SM class's SM2 envelope, SM4 and SM3 routines and the SecureRandoms generator.
 * Results are checked against a decryption the fixture does on its own, a round trip with a wrong
 * key, block-size limits and the standard SM3 vector. The SM2 certificate and private key come
 * from StoreFixture.
 */
using System;
using System.Text;
using Org.BouncyCastle.Utilities.Encoders;
using Pridevio.Security;
using Xunit;

namespace Security.Tests
{
    [Collection("store")]
    public class SmTests
    {
        private readonly StoreFixture f;
        private readonly SM sm = new SM();

        public SmTests(StoreFixture fixture)
        {
            f = fixture;
        }

        [Fact]
        public void EnvelopFileSM4OpensWithTheSm2PrivateKey()
        {
            byte[] content = Encoding.UTF8.GetBytes("content for the SM2 envelope");
            // EnvelopFileSM4 is static and takes the recipient certificate as Base64; the fixture
            // opens it with the matching private key.
            Assert.Equal(content, f.OpenSm2Envelope(SM.EnvelopFileSM4(content, f.Sm2CertBase64)));
        }

        [Fact]
        public void Sm4CbcRoundTripsOnlyWithItsKey()
        {
            byte[] iv, key, otherIv, otherKey;
            SM.GenerateIVAndKey(out iv, out key);
            SM.GenerateIVAndKey(out otherIv, out otherKey);
            Assert.Equal(16, iv.Length);
            Assert.Equal(16, key.Length);
            Assert.NotEqual(key, otherKey);

            // This input is 25 bytes long, so PKCS7 padding brings the ciphertext to 32 bytes, two
            // blocks.
            byte[] input = Encoding.UTF8.GetBytes("not a multiple of sixteen");
            byte[] cipher = sm.SM4EnDeMsg(input, key, iv, "SM4/CBC/PKCS7Padding", true);
            Assert.Equal(input, sm.SM4EnDeMsg(cipher, key, iv, "SM4/CBC/PKCS7Padding", false));
            byte[] wrong = null;
            try
            {
                // A wrong key either throws on bad padding or decrypts to other bytes; both leave
                // wrong unequal to input.
                wrong = sm.SM4EnDeMsg(cipher, otherKey, iv, "SM4/CBC/PKCS7Padding", false);
            }
            catch (Exception)
            {
            }
            Assert.NotEqual(input, wrong);
        }

        [Fact]
        public void Sm4EcbNoPaddingTakesWholeBlocksOnly()
        {
            // A 16-byte message and a 16-character key; the 32-character result is one 16-byte
            // block at two characters per byte, so no padding block is added.
            string cipher = sm.SM4EncMsg("sixteen byte msg", "0123456789abcdef");
            Assert.Equal(32, cipher.Length);
            Assert.Equal("sixteen byte msg", sm.SM4DecMsg(cipher, "0123456789abcdef"));
            // 17 bytes are not a whole block, so encryption throws.
            Assert.ThrowsAny<Exception>(() => sm.SM4EncMsg("seventeen bytes!!", "0123456789abcdef"));
        }

        [Fact]
        public void Sm3DigestOfAbcIsTheStandardVector()
        {
            Assert.Equal("66c7f0f462eeedd9d1f2d46bdc10e4e24167c4875cf2f7a2297da02b8f4ba8e0",
                Hex.ToHexString(sm.SM3Digest(Encoding.ASCII.GetBytes("abc"))));
        }

        [Fact]
        public void SecureRandomBytesHaveTheLengthAskedAndCanAvoidZero()
        {
            Assert.Equal(33, SecureRandoms.getInstance().genBytes(33).Length);
            // A generator that let zero through would almost surely show one in 4096 bytes:
            // (255/256)^4096 is about e^-16, roughly 1 in 9 million.
            byte[] noZero = SecureRandoms.getInstance().genBytesWithoutZero(4096);
            Assert.Equal(4096, noZero.Length);
            Assert.DoesNotContain((byte)0, noZero);
        }
    }
}
