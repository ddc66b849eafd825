/*
 * Opens a BouncyCastle recipient with a .NET key by casting it to RSA and exporting its private
 * parameters through DotNetUtilities. Non-RSA keys and keys that cannot be exported throw.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;

namespace Pridevio.Security.Crypto.Extension
{
    /// <summary>
    /// 用 .NET 的 RSA 私钥打开数字信封
    /// </summary>
    public static class RecipientInformationExtensions
    {
        public static CmsTypedStream GetContentStream(this RecipientInformation recipient, AsymmetricAlgorithm privateKey)
        {
            return recipient.GetContentStream(DotNetUtilities.GetRsaKeyPair((RSA)privateKey).Private);
        }
    }
}
