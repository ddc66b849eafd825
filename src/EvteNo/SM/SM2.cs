/*
 * Supplies the sm2p256v1 curve, parsed once and shared by all instances, and a per-instance
 * key-pair generator. Also computes the SM2 user hash Z, which is SM3 over the identifier, the
 * curve's a and b, the base point and a public key.
 */
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace EvteNo.SM
{
    /// <summary>
    /// SM2 曲线 sm2p256v1 的参数
    /// </summary>
    class SM2
    {
        private static readonly X9ECParameters ecc_param = GMNamedCurves.GetByName("sm2p256v1");

        public readonly ECCurve ecc_curve = ecc_param.Curve;

        public readonly ECKeyPairGenerator ecc_key_pair_generator = new ECKeyPairGenerator();

        public SM2()
        {
            ECDomainParameters ecc_bc_spec = new ECDomainParameters(ecc_param.Curve, ecc_param.G, ecc_param.N, ecc_param.H);
            // Each instance seeds its generator with its own SecureRandom, so keys can be
            // generated right after construction.
            ecc_key_pair_generator.Init(new ECKeyGenerationParameters(ecc_bc_spec, new SecureRandom()));
        }

        /// <summary>
        /// Z = SM3(ENTL‖ID‖a‖b‖xG‖yG‖x‖y)
        /// </summary>
        public virtual byte[] Sm2GetZ(byte[] userId, byte[] x, byte[] y)
        {
            SM3Digest sm3 = new SM3Digest();
            // ENTL is the identifier length in bits, written as two big-endian bytes: a 16-byte ID
            // gives 128, bytes 0x00 0x80. Only the low 16 bits are kept, so IDs of 8192 bytes or
            // more wrap.
            int entl = userId.Length * 8;
            sm3.Update((byte)(entl >> 8 & 255));
            sm3.Update((byte)(entl & 255));
            sm3.BlockUpdate(userId, 0, userId.Length);
            // a, b and the base point are left-padded to 32 bytes, while x and y are hashed as
            // given, so callers must pass 32-byte coordinates.
            foreach (byte[] part in new byte[][] {
                BigIntegers.AsUnsignedByteArray(32, ecc_curve.A.ToBigInteger()),
                BigIntegers.AsUnsignedByteArray(32, ecc_curve.B.ToBigInteger()),
                BigIntegers.AsUnsignedByteArray(32, ecc_param.G.AffineXCoord.ToBigInteger()),
                BigIntegers.AsUnsignedByteArray(32, ecc_param.G.AffineYCoord.ToBigInteger()),
                x, y })
            {
                sm3.BlockUpdate(part, 0, part.Length);
            }
            byte[] z = new byte[sm3.GetDigestSize()];
            sm3.DoFinal(z, 0);
            return z;
        }
    }
}
