// Stand-in for the USB key adapter (PRIDEVIOAdapt.PRIDEVIOServices and utcadapt.Service).
// The seal picture is a file named by picID; the key's certificates are those of the current user's My store.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PRIDEVIOAdapt
{
    public class PRIDEVIOServices
    {
        /// <summary>The seal picture at the path picID, as Base64. A missing file throws.</summary>
        public string getSealInfo(string pinCode, string picID)
        {
            return Convert.ToBase64String(File.ReadAllBytes(picID));
        }

        /// <summary>The Base64 DER of the store certificate whose subject contains dnName.</summary>
        public string getCertInfo(string dnName, string certPwd)
        {
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    if (cert.Subject.IndexOf(dnName, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return Convert.ToBase64String(cert.RawData);
                    }
                }
            }
            throw new CryptographicException("no certificate for " + dnName);
        }
    }
}

namespace utcadapt
{
    public static class Service
    {
        public static void LogOutFromSlot()
        {
            // The stand-in opens no session on a key slot, so there is nothing to release.
        }
    }
}
