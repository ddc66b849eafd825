/*
 * Signs for PKCS7 with the private key of a .NET certificate, reporting "RSA" so the SignerInfo
 * gets the RSA OID.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Pridevio.Security.Crypto.Extension
{
    /// <summary>
    /// 用 X509Certificate2 的 RSA 私钥做 PKCS#1 v1.5 签名
    /// </summary>
    public class X509Certificate2Signature : IExternalSignature
    {
        private readonly X509Certificate2 certificate;

        private readonly HashAlgorithmName hashAlgorithm;

        public X509Certificate2Signature(X509Certificate2 cert, string hashAlgorithm)
        {
            this.certificate = cert;
            // Normalized once, so "sha-256" becomes "SHA256"; an unknown name fails only when Sign
            // runs.
            this.hashAlgorithm = new HashAlgorithmName(DigestAlgorithms.GetDigest(hashAlgorithm));
        }

        public byte[] Sign(byte[] message)
        {
            // A certificate without an RSA private key gives null here, and SignData then throws.
            using (RSA key = certificate.GetRSAPrivateKey())
            {
                return key.SignData(message, hashAlgorithm, RSASignaturePadding.Pkcs1);
            }
        }

        public string GetEncryptionAlgorithm()
        {
            return "RSA";
        }
    }
}
