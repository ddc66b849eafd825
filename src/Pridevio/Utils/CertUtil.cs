/*
 * Scans the current user's My store in store order and returns the first certificate that passes
 * every test; the store is closed on return.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Pridevio.Utils
{
    /// <summary>
    /// 证书工具：Windows 下 USB Key 的 CSP 把证书放进当前用户的 My 存储，这里以该存储代替 Key
    /// </summary>
    public class CertUtil
    {
        /// <summary>
        /// 取第一张有私钥、在有效期内、密钥用法含 usage、主题含 certDn 的证书，没有时返回 null
        /// </summary>
        public static X509Certificate2 GetAvailableSingleCert(int usage, string certDn)
        {
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                // Local time, matching NotBefore and NotAfter, which .NET also reports in local
                // time.
                DateTime now = DateTime.Now;
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    X509KeyUsageExtension keyUsage = cert.Extensions["2.5.29.15"] as X509KeyUsageExtension;
                    if (cert.HasPrivateKey && cert.NotBefore <= now && now <= cert.NotAfter
                        && keyUsage != null && ((int)keyUsage.KeyUsages & usage) != 0
                        && (string.IsNullOrEmpty(certDn) || cert.Subject.IndexOf(certDn, StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        return cert;
                    }
                }
            }
            return null;
        }
    }
}
