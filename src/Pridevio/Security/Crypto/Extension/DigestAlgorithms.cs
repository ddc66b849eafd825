/*
 * Normalizes a digest OID or name to an upper-case, hyphen-free name; for example
 * "2.16.840.1.101.3.4.2.1" maps to "SHA-256" and then to "SHA256".
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Security;

namespace Pridevio.Security.Crypto.Extension
{
    /// <summary>
    /// 摘要算法名称与 OID
    /// </summary>
    public class DigestAlgorithms
    {
        /// <summary>
        /// 由 OID 或名称得到摘要名称，如 "SHA1"、"SHA256"、"SM3"
        /// </summary>
        public static string GetDigest(string oidOrName)
        {
            DerObjectIdentifier oid = DigestUtilities.GetObjectIdentifier(oidOrName);
            // Input that DigestUtilities does not know is kept as given, so "foo-x" returns
            // "FOOX".
            string name = oid == null ? oidOrName : DigestUtilities.GetAlgorithmName(oid);
            return name.Replace("-", "").ToUpperInvariant();
        }
    }
}
