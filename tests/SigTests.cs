/*
 * Calls Sig directly and unwraps each ERet through Ok, which requires Code "0". Signing is tried
 * with each key source the tests use: a certificate, a PFX file or Base64 PFX with its password,
 * or a dn looked up in the store. Each output then goes to the matching verify method. Other tests
 * build their own inputs to check signer validity and certificate choice: a CMS message with one
 * bad signer, store certificates with limited key usage or past expiry, and files of each kind for
 * CheckFileType. Failures are checked as error codes in the ERet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509.Store;
using Pridevio.Security;
using Xunit;

namespace Security.Tests
{
    [Collection("store")]
    public class SigTests
    {
        private readonly StoreFixture f;
        private readonly Sig sig = new Sig();

        public SigTests(StoreFixture fixture)
        {
            f = fixture;
        }

        /// <summary>
        /// Asserts success and casts Result to string; SignMsgMulti and CheckFileType return other
        /// types, so their Result is read directly.
        /// </summary>
        private static string Ok(ERet ret)
        {
            Assert.Equal("0", ret.Code);
            return (string)ret.Result;
        }

        [Fact]
        public void MessageSignedDetachedWithCertificateVerifies()
        {
            string signature = Ok(sig.SignMsgDetached("detached message", f.Cert));
            Assert.Equal("VALID", Ok(sig.VerifyMsgDetached(signature, "detached message")));
        }

        [Fact]
        public void MessageSignedEncapsulatedWithPfxFileOrCertificateVerifies()
        {
            // The PFX file holds the same certificate and key as f.Cert, as exported by the
            // fixture.
            Assert.Equal("VALID", Ok(sig.VerifyMsgEncapsulated(Ok(sig.SignMsgEncapsulatedPfx("pfx message", f.PfxFile, StoreFixture.PfxPassword)))));
            Assert.Equal("VALID", Ok(sig.VerifyMsgEncapsulated(Ok(sig.SignMsgEncapsulated("cert message", f.Cert)))));
        }

        [Fact]
        public void MessageSignedThroughDnVerifies()
        {
            // Passing f.Dn instead of a certificate makes Sig find the certificate in the store.
            Assert.Equal("VALID", Ok(sig.VerifyMsgDetached(Ok(sig.SignMsgDetached("dn message", f.Dn)), "dn message")));
            Assert.Equal("VALID", Ok(sig.VerifyMsgEncapsulated(Ok(sig.SignMsgEncapsulated("dn message", f.Dn)))));
        }

        [Fact]
        public void Pkcs1SignatureChecksWithPublicKey()
        {
            byte[] data = Encoding.UTF8.GetBytes("pkcs1 message");
            using (RSA publicKey = f.Cert.GetRSAPublicKey())
            {
                // SignMsgPKCS1 takes the PFX as Base64 and SignMsgPkcs1 takes the certificate;
                // both give bare signatures that the .NET public key checks against the message
                // bytes.
                byte[] fromPfx = Convert.FromBase64String(Ok(sig.SignMsgPKCS1("pkcs1 message", f.PfxBase64, StoreFixture.PfxPassword)));
                Assert.True(publicKey.VerifyData(data, fromPfx, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
                byte[] fromCert = Convert.FromBase64String(Ok(sig.SignMsgPkcs1("pkcs1 message", f.Cert)));
                Assert.True(publicKey.VerifyData(data, fromCert, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
                // The certificate's key still signs after a PKCS#1 signature.
                Ok(sig.SignMsgDetached("after pkcs1", f.Cert));
            }
        }

        [Fact]
        public void SignMsgMultiGivesArrayOrDictionaryKeyedByInput()
        {
            string[] datas = { "first", "second" };
            // With no extra arguments the result is a string array of detached signatures in input
            // order, so list[1] belongs to "second".
            string[] list = (string[])sig.SignMsgMulti(datas, f.Dn).Result;
            Assert.Equal(2, list.Length);
            Assert.Equal("VALID", Ok(sig.VerifyMsgDetached(list[1], "second")));

            // With the OID and flags given, the result becomes a Dictionary keyed by input that
            // holds attached signatures.
            Dictionary<string, string> keyed = (Dictionary<string, string>)sig.SignMsgMulti(datas, f.Dn, "1.3.14.3.2.26", true, true).Result;
            Assert.Equal(datas, keyed.Keys);
            Assert.Equal("VALID", Ok(sig.VerifyMsgEncapsulated(keyed["first"])));
        }

        [Fact]
        public void FilesSignedEveryWayVerify()
        {
            string src = f.NewFile("sig-src.txt", "file to sign");
            string Out(string name) => Path.Combine(f.Dir, name);

            // Detached through a dn gives Base64 that verifies as a string or from the file it is written to.
            string detached = Ok(sig.SignFileDetached(src, null, f.Dn));
            Assert.Equal("VALID", Ok(sig.VerifyFileDetached(detached, src)));
            Assert.Equal("VALID", Ok(sig.VerifyFileDetached(Ok(sig.SignFileDetached(src, Out("cert.sig"), f.Cert)), src)));
            Assert.Equal("VALID", Ok(sig.VerifyFileDetached(Ok(sig.SignFileDetachedPfx(src, Out("pfx.sig"), f.PfxFile, StoreFixture.PfxPassword)), src)));

            // Encapsulated signing returns the output path, which VerifyFileEncapsulated reads.
            Assert.Equal("VALID", Ok(sig.VerifyFileEncapsulated(Ok(sig.SignFileEncapsulatedPfx(src, Out("pfx.p7"), f.PfxFile, StoreFixture.PfxPassword)))));
            Assert.Equal("VALID", Ok(sig.VerifyFileEncapsulated(Ok(sig.SignFileEncapsulated(src, Out("cert.p7"), f.Cert)))));
            Assert.Equal("VALID", Ok(sig.VerifyFileEncapsulated(Ok(sig.SignFileEncapsulated(src, Out("dn.p7"), f.Dn)))));

            // The detached signature was made before this change, so it no longer matches the
            // file.
            File.AppendAllText(src, "changed");
            Assert.NotEqual("0", sig.VerifyFileDetached(detached, src).Code);
        }

        [Fact]
        public void FailuresComeBackAsErrorResults()
        {
            // Each failure has its own code: a wrong PFX password, a subject with no store
            // certificate, data that does not match, and an output directory that does not exist.
            Assert.Equal("0x400000", sig.SignMsgEncapsulatedPfx("m", f.PfxFile, "wrong password").Code);
            Assert.Equal("0x400032", sig.SignMsgDetached("m", "no such subject " + Guid.NewGuid()).Code);
            string signature = Ok(sig.SignMsgDetached("original", f.Cert));
            Assert.Equal("0x400033", sig.VerifyMsgDetached(signature, "tampered").Code);
            Assert.Equal("0x400042", sig.SignFileEncapsulated(f.NewFile("fail-src.txt", "m"), Path.Combine(f.Dir, "no-such-dir", "out.p7"), f.Cert).Code);
        }

        /// <summary>
        /// Builds a certificate signed by its own rsa key, valid from a day ago to a day ahead,
        /// with serial 1 for every certificate made here.
        /// </summary>
        private static X509Certificate2 SelfSigned(string subject, RSA rsa)
        {
            CertificateRequest request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return request.Create(request.SubjectName, X509SignatureGenerator.CreateForRSA(rsa, RSASignaturePadding.Pkcs1),
                DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1), new byte[] { 1 });
        }

        [Fact]
        public void AnInvalidSignerFailsTheSignatureEvenWhenTheLastSignerIsValid()
        {
            using (RSA rsaA = RSA.Create(2048))
            using (RSA rsaB = RSA.Create(2048))
            {
                // DotNetUtilities converts the .NET certificates and key into BouncyCastle objects
                // that CmsSignedDataGenerator can use.
                var certA = DotNetUtilities.FromX509Certificate(SelfSigned("CN=A signer", rsaA));
                var certB = DotNetUtilities.FromX509Certificate(SelfSigned("CN=B signer", rsaB));
                var keyB = DotNetUtilities.GetRsaKeyPair(rsaB).Private;
                // Signer A's signature is made with B's key, so it fails. Signers of equal length sort by issuer,
                // so B's valid one comes last.
                CmsSignedDataGenerator generator = new CmsSignedDataGenerator();
                generator.AddSigner(keyB, certA, CmsSignedGenerator.DigestSha1);
                generator.AddSigner(keyB, certB, CmsSignedGenerator.DigestSha1);
                generator.AddCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new[] { certA, certB })));
                // true encapsulates the content, and both signer certificates travel in the
                // message so each signer can be checked.
                byte[] signed = generator.Generate(new CmsProcessableByteArray(Encoding.UTF8.GetBytes("two signers")), true).GetEncoded();

                // The message fails with 0x400033 and the file with 0x400043, so Sig rejects the
                // whole signature when any signer is bad, not only when the last one is.
                Assert.Equal("0x400033", sig.VerifyMsgEncapsulated(Convert.ToBase64String(signed)).Code);
                string signedFile = Path.Combine(f.Dir, "two-signers.p7");
                File.WriteAllBytes(signedFile, signed);
                Assert.Equal("0x400043", sig.VerifyFileEncapsulated(signedFile).Code);
            }
        }

        [Fact]
        public void OnlyValidStoreCertificatesWithTheRightUsageAreChosen()
        {
            // A fresh Guid keeps this dn apart from f.Dn and from earlier runs.
            string dn = "SecurityTest usage " + Guid.NewGuid().ToString("N");
            X509Certificate2 signOnly, expired;
            using (RSA rsa = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=" + dn + " sign-only", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // DigitalSignature alone allows signing but not key encipherment.
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, false));
                signOnly = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
                request = new CertificateRequest("CN=" + dn + " expired", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
                // Valid from ten days ago to one day ago, so it has already expired although its
                // key usage allows both uses.
                expired = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-10), DateTimeOffset.UtcNow.AddDays(-1));
            }
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(signOnly);
                store.Add(expired);
                try
                {
                    Assert.Equal("0", sig.SignMsgDetached("m", dn + " sign-only").Code);
                    // Enveloping to the sign-only certificate is refused with 0x400030, as its key
                    // usage lacks encipherment.
                    Assert.Equal("0x400030", JsonConvert.DeserializeObject<ERet>(new EvteNo.BLL.PRIDEVIO_InterFace().EnvelopMsgByKey(
                        JsonConvert.SerializeObject(new { data = "m", dn = dn + " sign-only", encAlg = "1.2.840.113549.3.7" }))).Code);
                    // The expired certificate is passed over, giving the same 0x400032 as a
                    // subject with no certificate at all.
                    Assert.Equal("0x400032", sig.SignMsgDetached("m", dn + " expired").Code);
                }
                finally
                {
                    // Removing them in finally keeps these certificates out of the store for later
                    // tests even when an assertion fails.
                    store.Remove(signOnly);
                    store.Remove(expired);
                }
            }
        }

        [Fact]
        public void SignEncryptSignWrapsAnSm2EnvelopeOfTheSignedFile()
        {
            string src = f.NewFile("mix-src.txt", "mixed file");
            string outFile = Path.Combine(f.Dir, "mix.b64");
            // The Mix variant returns outFile and writes Base64 text, which is why the file is
            // read with ReadAllText and then decoded.
            Assert.Equal(outFile, Ok(sig.Mix_Sig_Enc_SigFileAttach(src, outFile, f.Dn, f.Sm2CertBase64, "SHA1", "1.2.840.113549.3.4", false)));

            CmsSignedData outer = new CmsSignedData(Convert.FromBase64String(File.ReadAllText(outFile)));
            // The layers match EncSignFile in the facade tests: outer signature, SM2 envelope,
            // inner signature over the source.
            CmsSignedData inner = new CmsSignedData(f.OpenSm2Envelope((byte[])outer.SignedContent.GetContent()));
            Assert.Equal(File.ReadAllBytes(src), (byte[])inner.SignedContent.GetContent());

            // With this certInfo in place of the SM2 certificate, the call reports a non-zero
            // Code.
            Assert.NotEqual("0", sig.Sig_Enc_SigFileAttach(src, outFile, f.Dn, "bm90IGEgY2VydGlmaWNhdGU=").Code);
        }

        [Fact]
        public void CheckFileTypeTellsSignedEnvelopedPlainAndMissing()
        {
            string src = f.NewFile("type-src.txt", "type check");
            string signedFile = Ok(sig.SignFileEncapsulated(src, Path.Combine(f.Dir, "type.p7"), f.Cert));
            string envelopedFile = Path.Combine(f.Dir, "type.env");
            // The enveloped file is made through the facade's EnvelopFile.
            Assert.Equal("0", JsonConvert.DeserializeObject<ERet>(new EvteNo.BLL.PRIDEVIO_InterFace().EnvelopFile(JsonConvert.SerializeObject(
                new { srcFile = src, outFile = envelopedFile, certInfo = f.CertBase64, encAlg = "1.2.840.113549.3.7" }))).Code);

            // Result serialises to the two flags; the signed file and the enveloped file each set
            // exactly one of them.
            Assert.Equal("{\"IsSigFile\":true,\"IsEncFile\":false}", JsonConvert.SerializeObject(sig.CheckFileType(signedFile).Result));
            Assert.Equal("{\"IsSigFile\":false,\"IsEncFile\":true}", JsonConvert.SerializeObject(sig.CheckFileType(envelopedFile).Result));
            // A readable file that is neither gives 0x400044; a missing path gives 0x400045.
            Assert.Equal("0x400044", sig.CheckFileType(src).Code);
            Assert.Equal("0x400045", sig.CheckFileType(src + ".missing").Code);
        }
    }
}
