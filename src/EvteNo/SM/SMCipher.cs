/*
 * Performs the keystream and check-value part of SM2 encryption and decryption with SM3. Init_enc
 * or Init_dec sets the shared point p2: an ephemeral scalar times the recipient key, or C1 times
 * the private key. Reset then seeds one SM3 with x2||y2 and another, sm3c3, with x2. Encrypt and
 * Decrypt XOR the data with 32-byte blocks of SM3(x2||y2||counter) and feed the plaintext into
 * sm3c3. DoFinal adds y2 and writes C3. All of this state lives in fields, so each instance serves
 * one message at a time, in that call order.
 */
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Utilities;

namespace EvteNo.SM
{
    class SMCipher
    {
        private BigInteger C1XCoord;

        private BigInteger C1YCoord;

        private byte[] P2XBytes;

        private byte[] P2YBytes;

        private ECPoint p2;

        private SM3Digest sm3keybase;

        private SM3Digest sm3c3;

        /// <summary>
        /// This is the index of the next unused byte in key, and 32 means the block is used up.
        /// </summary>
        private byte keyOff;

        private void SM3_Init(SM3Digest sm3_digest, byte[] pubKey, SM2 sm2)
        {
            byte[] id = new byte[] { 49, 50, 51, 52, 53, 54, 55, 56, 49, 50, 51, 52, 53, 54, 55, 56 };
            byte[] temp1 = new byte[32];
            byte[] temp2 = new byte[32];
            if (pubKey == null) return;
            if (pubKey.Length != 64) return;
            // The 64-byte key is read as a 32-byte X followed by a 32-byte Y.
            System.Array.Copy(pubKey, 0, temp1, 0, 32);
            System.Array.Copy(pubKey, 32, temp2, 0, 32);
            sm2.Sm2GetZ(id, temp1, temp2);
        }

        private void SM3_Update(SM3Digest sm3_digest, byte[] inputData)
        {
            if (inputData == null) return;
            sm3_digest.BlockUpdate(inputData, 0, inputData.Length);
        }

        private byte[] SM3_Final(SM3Digest sm3_digest)
        {
            byte[] outvalue = new byte[32];
            sm3_digest.DoFinal(outvalue, 0);
            return outvalue;
        }


        /// <summary>
        /// The KDF counter starts at 1 for every Reset.
        /// </summary>
        private int ct = 1;

        private byte[] key = new byte[32];

        public SMCipher()
        {
        }

        private void Reset()
        {
            sm3keybase = new SM3Digest();
            sm3c3 = new SM3Digest();

            // Coordinates are left-padded to 32 bytes, so a 31-byte value gets one leading zero
            // byte.
            P2XBytes = BigIntegers.AsUnsignedByteArray(32, p2.XCoord.ToBigInteger());
            sm3keybase.BlockUpdate(P2XBytes, 0, P2XBytes.Length);
            // sm3c3 receives only x2 here. The plaintext follows, and y2 is added in DoFinal,
            // which gives SM3(x2||M||y2).
            sm3c3.BlockUpdate(P2XBytes, 0, P2XBytes.Length);

            P2YBytes = BigIntegers.AsUnsignedByteArray(32, p2.YCoord.ToBigInteger());
            sm3keybase.BlockUpdate(P2YBytes, 0, P2YBytes.Length);

            ct = 1;
            // This loads the first keystream block, which leaves keyOff at 0 and ct at 2.
            NextKey();
        }

        private void NextKey()
        {
            // Copying the base digest reuses its hashed x2||y2 for each counter value without
            // hashing them again.
            SM3Digest sm3keycur = new SM3Digest(sm3keybase);
            // The counter is appended as 4 big-endian bytes. For example, ct=256 gives 00 00 01
            // 00.
            sm3keycur.Update((byte)(ct >> 24 & 255));
            sm3keycur.Update((byte)(ct >> 16 & 255));
            sm3keycur.Update((byte)(ct >> 8 & 255));
            sm3keycur.Update((byte)(ct & 255));
            sm3keycur.DoFinal(key, 0);
            keyOff = 0;
            ct++;
        }

        public virtual ECPoint Init_enc(SM2 sm2, ECPoint userKey)
        {
            BigInteger k = null;
            ECPoint c1 = null;
            AsymmetricCipherKeyPair key = sm2.ecc_key_pair_generator.GenerateKeyPair();
            ECPrivateKeyParameters ecpriv = (ECPrivateKeyParameters)key.Private;
            ECPublicKeyParameters ecpub = (ECPublicKeyParameters)key.Public;
            k = ecpriv.D;
            c1 = ecpub.Q.Normalize();

            C1XCoord = c1.XCoord.ToBigInteger();
            C1YCoord = c1.YCoord.ToBigInteger();

            // k·PB gives the shared point (x2,y2). The receiver recomputes it as d·C1.
            ECPoint p = userKey.Multiply(k).Normalize();
            p2 = p;

            P2XBytes = BigIntegers.AsUnsignedByteArray(32, p.XCoord.ToBigInteger());
            P2YBytes = BigIntegers.AsUnsignedByteArray(32, p.YCoord.ToBigInteger());

            Reset();

            return c1;
        }

        public virtual byte[] Encrypt(byte[] sourcedata)
        {
            // The input is cloned so the caller's array stays unchanged, and C3 hashes the
            // plaintext before it is XORed.
            byte[] outvalue = (byte[])sourcedata.Clone();
            sm3c3.BlockUpdate(outvalue, 0, outvalue.Length);
            for (int i = 0; i < outvalue.Length; i++)
            {
                // The keystream continues across calls. For example, two 20-byte calls use bytes
                // 0–31 of the first block and then 0–7 of the second.
                if (keyOff == key.Length) NextKey();
                byte k1 = outvalue[i];
                outvalue[i] = (byte)((k1) ^ key[keyOff++]);
            }
            return outvalue;
        }

        public virtual void Init_dec(BigInteger userD, ECPoint c1)
        {
            // d·C1 equals k·PB, so this rebuilds the sender's keystream.
            ECPoint p = c1.Multiply(userD).Normalize();
            p2 = p;
            Reset();
        }

        public virtual void Decrypt(byte[] data)
        {
            for (int i = 0; i < data.Length; i++)
            {
                if (keyOff == key.Length) NextKey();
                // The data is decrypted in place, and sm3c3 then hashes the recovered plaintext.
                data[i] ^= key[keyOff++];
            }
            sm3c3.BlockUpdate(data, 0, data.Length);
        }

        public virtual void DoFinal(byte[] c3)
        {
            byte[] p = BigIntegers.AsUnsignedByteArray(32, p2.YCoord.ToBigInteger());
            sm3c3.BlockUpdate(p, 0, p.Length);
            // c3 must have room for 32 bytes from index 0.
            sm3c3.DoFinal(c3, 0);

            Reset();
        }
    }
}
