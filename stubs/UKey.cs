// Stand-in for the USB key and for the platform's SM2 encryption certificate.
// UKey.Plug puts a self-signed RSA certificate with its private key into the current user's My store,
// as plugging in a key holding it would; Sm2Cert.Make makes a self-signed SM2 certificate.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace Stubs
{
    public static class UKey
    {
        /// <summary>The store certificate with that subject, made and added first when there is none.</summary>
        public static X509Certificate2 Plug(string subject)
        {
            X500DistinguishedName dn = new X500DistinguishedName(subject);
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    if (cert.Subject == dn.Name && cert.HasPrivateKey)
                    {
                        return cert;
                    }
                }
                using (RSA rsa = RSA.Create(2048))
                {
                    CertificateRequest request = new CertificateRequest(dn, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    request.CertificateExtensions.Add(new X509KeyUsageExtension(
                        X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
                    using (X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddYears(1)))
                    {
                        X509Certificate2 cert = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null,
                            X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                        store.Add(cert);
                        return cert;
                    }
                }
            }
        }
    }

    public static class Sm2Cert
    {
        /// <summary>A self-signed SM2 certificate (sm2p256v1, SM3withSM2, with a Subject Key Identifier) and its private key.</summary>
        public static Org.BouncyCastle.X509.X509Certificate Make(string subject, out AsymmetricKeyParameter privateKey)
        {
            SecureRandom random = new SecureRandom();
            ECKeyPairGenerator generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(GMObjectIdentifiers.sm2p256v1, random));
            AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();

            X509Name name = new X509Name(subject);
            X509V3CertificateGenerator certGen = new X509V3CertificateGenerator();
            certGen.SetSerialNumber(new BigInteger(64, random).Add(BigInteger.One));
            certGen.SetIssuerDN(name);
            certGen.SetSubjectDN(name);
            certGen.SetNotBefore(DateTime.UtcNow);
            certGen.SetNotAfter(DateTime.UtcNow.AddYears(1));
            certGen.SetPublicKey(pair.Public);
            certGen.AddExtension(X509Extensions.SubjectKeyIdentifier, false, new SubjectKeyIdentifierStructure(pair.Public));
            privateKey = pair.Private;
            return certGen.Generate(new Asn1SignatureFactory(GMObjectIdentifiers.sm2sign_with_sm3.Id, pair.Private, random));
        }

        /// <summary>The private key as Base64 PKCS#8.</summary>
        public static string ToPkcs8(AsymmetricKeyParameter privateKey)
        {
            return Convert.ToBase64String(PrivateKeyInfoFactory.CreatePrivateKeyInfo(privateKey).GetDerEncoded());
        }
    }
}
