// Stand-in for the CryptoKit COM interop (CryptoKitLib.CryptoAgentClass) that FnUtil.Util_SignMsgs takes.
// It signs with, and envelopes for, the first certificate with a private key in the current user's My store.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace CryptoKitLib
{
    public class CryptoAgentClass
    {
        public string CFCA_SignMessage(string source)
        {
            return Sign(source, false);
        }

        public string CFCA_SignMessageDetached(string source)
        {
            return Sign(source, true);
        }

        public string CFCA_EnvelopeMessage(string source)
        {
            EnvelopedCms cms = new EnvelopedCms(new ContentInfo(Encoding.UTF8.GetBytes(source)));
            cms.Encrypt(new CmsRecipient(FirstCert()));
            return Convert.ToBase64String(cms.Encode());
        }

        private static string Sign(string source, bool detached)
        {
            SignedCms cms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(source)), detached);
            cms.ComputeSignature(new CmsSigner(FirstCert()) { IncludeOption = X509IncludeOption.EndCertOnly });
            return Convert.ToBase64String(cms.Encode());
        }

        private static X509Certificate2 FirstCert()
        {
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    if (cert.HasPrivateKey)
                    {
                        return cert;
                    }
                }
            }
            throw new CryptographicException("no certificate with a private key in the My store");
        }
    }
}
