using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Utilities;

namespace EvteNo.SM
{
    /// <summary>
    /// SM2 公钥加密
    /// </summary>
    class SM2Utils
    {
        /// <summary>
        /// 返回 C1‖C3‖C2：C1 为 04‖x‖y，C3 为 SM3 杂凑，C2 与原文等长
        /// </summary>
        public static byte[] Encrypt(byte[] publicKey, byte[] data)
        {
            SM2 sm2 = new SM2();
            ECPoint userKey = sm2.ecc_curve.DecodePoint(publicKey);
            SMCipher cipher = new SMCipher();
            ECPoint c1 = cipher.Init_enc(sm2, userKey);
            byte[] c2 = cipher.Encrypt(data);
            byte[] c3 = new byte[32];
            cipher.DoFinal(c3);
            return Arrays.ConcatenateAll(c1.GetEncoded(false), c3, c2);
        }
    }
}
