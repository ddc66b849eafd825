/*
 * Provides SM2 signature verification using the public key from a DER certificate and a fixed user
 * ID. It also classifies algorithm names or OIDs as SM2, or as SM3, which also counts as SM2.
 */
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.X509;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.GM;
using System.Text;
using System;
using Pridevio.Utils;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Pridevio.Security.Crypto.Extension;

namespace Pridevio.Security
{
    class SMUtil
    {
        //参数仅公钥和原文、签名参数
        public static bool VerifySigner(byte[] pubKey, byte[] sigData, byte[] pbData)
        {

            SM2Signer Signer = new SM2Signer();
            // pubKey must hold certificate bytes, not a raw key. The cast throws if the
            // certificate's key is not EC.
            ECPublicKeyParameters pubKeyRecover = (ECPublicKeyParameters)(new X509CertificateParser().ReadCertificate(pubKey)).GetPublicKey();
            // The user ID enters the SM2 digest, so the signer must have used the same ID or
            // verification returns false.
            Signer.Init(false, new ParametersWithID(pubKeyRecover, Encoding.UTF8.GetBytes("1234567812345678"))); //用默认的USERID

            Signer.BlockUpdate(pbData, 0, pbData.Length);
            return Signer.VerifySignature(sigData);

        }

        /// <summary>
        /// 判断算法是否为SM2算法
        /// </summary>
        /// <param name="alg"></param>
        /// <returns></returns>
        public static bool IsSM2Alg(string alg)
        {
            // alg must be non-null. Any string containing OidSM2 matches.
            bool isMatch = alg == Consts.SM3withSM2 || alg.Contains(Consts.OidSM2);
            if (!isMatch)
            {
                // A plain SM3 digest name or OID is also reported as SM2.
                isMatch = IsSM3Digest(alg);
            }
            return isMatch;
        }

        public static bool IsSM2Alg(X509Certificate2 xcert)
        {
            // A null certificate gives false.
            return xcert != null && IsSM2Alg(xcert.SignatureAlgorithm.Value);
        }

        public static bool IsSM3Digest(string alg)
        {
            // This matches either the SM3 OID or any name that DigestAlgorithms resolves to "SM3".
            return alg == Consts.OidSM3 || DigestAlgorithms.GetDigest(alg) == "SM3";
        }
    }




}
