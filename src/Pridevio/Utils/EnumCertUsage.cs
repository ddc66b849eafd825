namespace Pridevio.Utils
{
    /// <summary>
    /// 证书用途，取值同 X509KeyUsageFlags
    /// </summary>
    public enum EnumCertUsage
    {
        Encryption = 32
    }
}
