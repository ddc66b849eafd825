/*
 * Sets up the shared state for every test class in the "store" collection. It creates a temporary
 * directory and an RSA certificate with its private key in the current user's My store under a
 * unique subject. The same certificate is also kept as a password-protected PFX in file and Base64
 * form, along with an SM2 certificate whose private key stays in memory. xUnit creates one
 * instance before the collection's first test and calls Dispose after the last, which removes the
 * store certificate and deletes the directory. Tests reach the store certificate by Dn, write
 * inputs with NewFile, and use OpenSm2Envelope to check SM2 envelopes independently of the code
 * under test.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// Puts one RSA certificate for the run into the current user's My store (as a plugged-in key would),
    /// writes it as a PFX, makes an SM2 certificate, and takes them all away at the end.
    /// </summary>
    public class StoreFixture : IDisposable
    {
        /// <summary>
        /// Password for the exported PFX; tests pass it along with PfxFile or PfxBase64.
        /// </summary>
        public const string PfxPassword = "test-pwd";

        /// <summary>
        /// The Guid makes the subject unique per run, so lookups by this dn do not hit certificates
        /// from other runs.
        /// </summary>
        public readonly string Dn = "SecurityTest " + Guid.NewGuid().ToString("N");
        public readonly X509Certificate2 Cert;
        public readonly string CertBase64;
        /// <summary>
        /// A fresh directory under the temp path; Dispose deletes it along with everything in it.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
        public readonly string PfxFile;
        public readonly string PfxBase64;
        public readonly string Sm2CertBase64;
        /// <summary>
        /// The SM2 private key paired with Sm2CertBase64, held in memory rather than in the store
        /// and used by OpenSm2Envelope.
        /// </summary>
        public readonly AsymmetricKeyParameter Sm2Key;

        public StoreFixture()
        {
            Directory.CreateDirectory(Dir);
            // The certificate's subject is "CN=" followed by Dn, which is what dn lookups in the
            // tests match.
            Cert = UKey.Plug("CN=" + Dn);
            CertBase64 = Convert.ToBase64String(Cert.RawData);
            // The PFX is kept both as a file and as Base64 because Sig has overloads for each.
            byte[] pfx = Cert.Export(X509ContentType.Pfx, PfxPassword);
            PfxBase64 = Convert.ToBase64String(pfx);
            PfxFile = Path.Combine(Dir, "signer.pfx");
            File.WriteAllBytes(PfxFile, pfx);
            // Sm2Cert.Make returns the certificate and hands back its private key through the out
            // parameter.
            Sm2CertBase64 = Convert.ToBase64String(Sm2Cert.Make("CN=Platform SM2", out Sm2Key).GetEncoded());
        }

        public string NewFile(string name, string text)
        {
            string path = Path.Combine(Dir, name);
            // Overwrites any file of the same name; the text is written as UTF-8 without a BOM.
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Opens an SM2 envelope (1.2.156.10197.6.1.4.2.3): the SM2 ciphertext of the SM4 key is C1‖C3‖C2,
        /// swapped back to C1‖C2‖C3 for SM2Engine; the content is SM4/CBC with the IV it carries.
        /// </summary>
        public byte[] OpenSm2Envelope(byte[] envelope)
        {
            Asn1Sequence contentInfo = Asn1Sequence.GetInstance(envelope);
            Assert.Equal("1.2.156.10197.6.1.4.2.3", DerObjectIdentifier.GetInstance(contentInfo[0]).Id);
            // contentInfo[0] is the content type and [1] the explicitly tagged EnvelopedData.
            Asn1Sequence envelopedData = Asn1Sequence.GetInstance(Asn1TaggedObject.GetInstance(contentInfo[1]).GetObject());
            // EnvelopedData runs version, recipientInfos, encryptedContentInfo; this takes the
            // first recipient, whose fourth field is the encrypted key.
            Asn1Sequence recipient = Asn1Sequence.GetInstance(Asn1Set.GetInstance(envelopedData[1])[0]);
            byte[] c1c3c2 = Asn1OctetString.GetInstance(recipient[3]).GetOctets();
            // C1 is the first 65 bytes, C3 the next 32 and C2 the rest; for a 16-byte SM4 key the
            // 113 bytes split as 0–64, 65–96 and 97–112, then are rejoined as C1, C2, C3.
            byte[] c1c2c3 = Arrays.ConcatenateAll(c1c3c2.Take(65).ToArray(), c1c3c2.Skip(97).ToArray(), c1c3c2.Skip(65).Take(32).ToArray());
            SM2Engine engine = new SM2Engine();
            // false sets the engine to decrypt with the private key.
            engine.Init(false, Sm2Key);
            byte[] key = engine.ProcessBlock(c1c2c3, 0, c1c2c3.Length);

            Asn1Sequence encryptedContentInfo = Asn1Sequence.GetInstance(envelopedData[2]);
            // encryptedContentInfo runs content type, algorithm and [0] content; the algorithm's
            // parameter is the IV.
            byte[] iv = Asn1OctetString.GetInstance(Asn1Sequence.GetInstance(encryptedContentInfo[1])[1]).GetOctets();
            // The encrypted content is implicitly tagged, hence false for the explicit flag.
            byte[] content = Asn1OctetString.GetInstance(Asn1TaggedObject.GetInstance(encryptedContentInfo[2]), false).GetOctets();
            IBufferedCipher cipher = CipherUtilities.GetCipher("SM4/CBC/PKCS7Padding");
            cipher.Init(false, new ParametersWithIV(ParameterUtilities.CreateKeyParameter("SM4", key), iv));
            return cipher.DoFinal(content);
        }

        public static JObject Json(string result)
        {
            return JObject.Parse(result);
        }

        public void Dispose()
        {
            // Only Cert is put into the store, so only it is removed; the SM2 certificate was
            // never stored.
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(Cert);
            }
            // true also deletes the files the tests wrote.
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// Binds the "store" name used by the test classes to one shared StoreFixture instance.
    /// </summary>
    [CollectionDefinition("store")]
    public class StoreCollection : ICollectionFixture<StoreFixture>
    {
    }
}
