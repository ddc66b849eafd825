/*
 * X509Certificate2Signature implements it with a certificate's RSA key, reporting "RSA".
 */
namespace Pridevio.Security.Crypto.Extension
{
    /// <summary>
    /// 外部签名：由持有私钥的一方对数据签名
    /// </summary>
    public interface IExternalSignature
    {
        byte[] Sign(byte[] message);

        string GetEncryptionAlgorithm();
    }
}
