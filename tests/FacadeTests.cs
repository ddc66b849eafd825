/*
 * Drives the PRIDEVIO_InterFace entry points with a JSON string built by P and reads each JSON
 * reply through Ok or Code, checking signatures, envelopes and error codes. Most tests sign or
 * envelop with the certificate that StoreFixture puts in the user's My store under f.Dn. They then
 * feed the output straight back into the matching verify or decrypt call, so each round trip
 * checks both halves. BouncyCastle's CMS classes look inside the output where the reply alone
 * cannot show the digest algorithm or a nested layer. The tests share one fixture through the
 * "store" collection and run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using EvteNo.BLL;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Cms;
using Pridevio.Security;
using Stubs;
using Xunit;

namespace Security.Tests
{
    /// <summary>Each PRIDEVIO_InterFace call as a caller makes it: JSON in, JSON out.</summary>
    [Collection("store")]
    public class FacadeTests
    {
        /// <summary>
        /// Passed as encAlg in the envelope tests; encAlg takes a dotted OID string, while hashAlg
        /// takes names such as "SHA256".
        /// </summary>
        private const string Des3 = "1.2.840.113549.3.7";
        /// <summary>
        /// What DigestOid must return when hashAlg is "SHA256", showing that the name becomes this
        /// digest OID inside the signature.
        /// </summary>
        private const string Sha256 = "2.16.840.1.101.3.4.2.1";

        private readonly StoreFixture f;
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets a fresh facade while
        /// the fixture stays shared.
        /// </summary>
        private readonly PRIDEVIO_InterFace api = new PRIDEVIO_InterFace();

        public FacadeTests(StoreFixture fixture)
        {
            f = fixture;
        }

        /// <summary>
        /// Anonymous-object property names become the JSON keys, so they must match the facade's
        /// parameter names exactly (signVal, srcFile, dn and so on).
        /// </summary>
        private static string P(object parameters)
        {
            return JsonConvert.SerializeObject(parameters);
        }

        /// <summary>
        /// Fails the test unless Code is "0", then returns Result, which is a string for single
        /// operations and an object keyed by input for the batch calls.
        /// </summary>
        private static JToken Ok(string result)
        {
            JObject json = JObject.Parse(result);
            Assert.Equal("0", (string)json["Code"]);
            return json["Result"];
        }

        /// <summary>
        /// Returns Code without asserting, for the calls that are expected to fail.
        /// </summary>
        private static string Code(string result)
        {
            return (string)JObject.Parse(result)["Code"];
        }

        /// <summary>
        /// Decodes a Base64 CMS SignedData and reads its signer's digest OID; Single throws unless
        /// there is exactly one signer.
        /// </summary>
        private static string DigestOid(string signature)
        {
            return new CmsSignedData(Convert.FromBase64String(signature)).GetSignerInfos().GetSigners().Cast<SignerInformation>().Single().DigestAlgOid;
        }

        [Fact]
        public void SignMsgDetachedVerifiesOnlyAgainstItsData()
        {
            string signature = (string)Ok(api.SignMsgDetached(P(new { data = "facade data", dn = f.Dn, hashAlg = "SHA256" })));
            Assert.Equal(Sha256, DigestOid(signature));
            Assert.Equal("VALID", (string)Ok(api.VerifyMsgDetached(P(new { signVal = signature, data = "facade data" }))));
            // The same signature checked against different data comes back as Code 0x400033 in the
            // JSON, not as an exception.
            Assert.Equal("0x400033", Code(api.VerifyMsgDetached(P(new { signVal = signature, data = "other data" }))));
        }

        [Fact]
        public void SignMsgVerifies()
        {
            // An attached signature carries its own data, so VerifyMsg needs only signVal.
            string signature = (string)Ok(api.SignMsg(P(new { data = "facade data", dn = f.Dn, hashAlg = "SHA1" })));
            Assert.Equal("VALID", (string)Ok(api.VerifyMsg(P(new { signVal = signature }))));
        }

        [Fact]
        public void SignMsgsDetachedAndSignMsgsSignEachInput()
        {
            string[] datas = { "one", "two" };
            // Batch results are JSON objects whose property names are the input strings, so
            // detached["one"] is the signature of "one".
            JObject detached = (JObject)Ok(api.SignMsgsDetached(P(new { datas, dn = f.Dn, hashAlg = "SHA256" })));
            Assert.Equal(Sha256, DigestOid((string)detached["one"]));
            JObject attached = (JObject)Ok(api.SignMsgs(P(new { datas, dn = f.Dn, hashAlg = "SHA1" })));
            foreach (string data in datas)
            {
                // Detached entries need their data passed back for verifying; attached entries
                // carry it.
                Assert.Equal("VALID", (string)Ok(api.VerifyMsgDetached(P(new { signVal = (string)detached[data], data }))));
                Assert.Equal("VALID", (string)Ok(api.VerifyMsg(P(new { signVal = (string)attached[data] }))));
            }
            // Two inputs give exactly two entries in each result.
            Assert.Equal(2, detached.Count);
            Assert.Equal(2, attached.Count);
        }

        [Fact]
        public void FileDetachedSignatureVerifiesOverEveryCopyUntilOneDiffers()
        {
            string a = f.NewFile("facade-a.txt", "same content");
            string b = f.NewFile("facade-b.txt", "same content");
            // a and b hold the same bytes, so one detached signature over a also fits b.
            string signature = (string)Ok(api.SignFileDetachedToMsg(P(new { srcFile = a, dn = f.Dn, hashAlg = "SHA1" })));
            Assert.Equal("VALID", (string)Ok(api.VerifyFileDetached(P(new { signVal = signature, srcFile = a }))));
            // VerifyFilesDetached takes the paths as one comma-separated string and checks each
            // file against the same signature.
            Assert.Equal("VALID", (string)Ok(api.VerifyFilesDetached(P(new { signValFile = signature, srcFiles = a + "," + b }))));
            File.WriteAllText(b, "different content");
            // Once b differs, the whole call fails with 0x400043 even though a still matches.
            Assert.Equal("0x400043", Code(api.VerifyFilesDetached(P(new { signValFile = signature, srcFiles = a + "," + b }))));
        }

        [Fact]
        public void SignFileWritesAnEncapsulatedSignature()
        {
            string src = f.NewFile("facade-sign.txt", "sign me");
            string outFile = Path.Combine(f.Dir, "facade-sign.p7");
            Assert.Equal(outFile, (string)Ok(api.SignFile(P(new { srcFile = src, outFile, dn = f.Dn, hashAlg = "SHA1" }))));
            Assert.Equal("VALID", new Sig().VerifyFileEncapsulated(outFile).Result);
        }

        [Fact]
        public void HashMessageSignatureVerifiesUntilAFileChanges()
        {
            string a = f.NewFile("hash-a.txt", "hash a");
            string b = f.NewFile("hash-b.txt", "hash b");
            // Each GetFileHash value is Base64, which never contains a comma, so joining with ","
            // keeps the list unambiguous; the order matches srcFiles below.
            string hashDatas = FnUtil.GetFileHash(a) + "," + FnUtil.GetFileHash(b);
            string signature = (string)Ok(api.SignHashMsgDetached(P(new { hashDatas, dn = f.Dn, hashAlg = "SHA1" })));
            Assert.Equal("VALID", (string)Ok(api.VerifyHashMsgDetached(P(new { signVal = signature, srcFiles = a + "," + b }))));
            File.AppendAllText(b, "!");
            // Appending to b changes its hash, so the signed hash list no longer matches and
            // verification returns 0x400033.
            Assert.Equal("0x400033", Code(api.VerifyHashMsgDetached(P(new { signVal = signature, srcFiles = a + "," + b }))));
        }

        [Fact]
        public void EnvelopedMessagesDecryptWithTheRecipientsStoreCertificate()
        {
            string byCert = (string)Ok(api.EnvelopMsg(P(new { data = "by cert", certInfo = f.CertBase64, encAlg = Des3 })));
            // EnvelopMsgByKey takes a dn and finds the recipient certificate in the store, whereas
            // EnvelopMsg takes the certificate itself as Base64.
            string byKey = (string)Ok(api.EnvelopMsgByKey(P(new { data = "by key", dn = f.Dn, encAlg = Des3 })));
            // Decryption gets no certificate or key parameter; both envelopes open because the
            // recipient's certificate and private key are in the store.
            Assert.Equal("by cert", (string)Ok(api.DecEnvelopedMsg(P(new { strSymKeyEnvelope = byCert }))));
            Assert.Equal("by key", (string)Ok(api.DecEnvelopedMsg(P(new { strSymKeyEnvelope = byKey }))));

            JObject many = (JObject)Ok(api.EnvelopMsgs(P(new { datas = new[] { "x", "y" }, certInfo = f.CertBase64, encAlg = Des3 })));
            // The property order follows the input order.
            Assert.Equal(new[] { "x", "y" }, many.Properties().Select(p => p.Name));
            Assert.Equal("y", (string)Ok(api.DecEnvelopedMsg(P(new { strSymKeyEnvelope = (string)many["y"] }))));
        }

        [Fact]
        public void EnvelopedFilesDecryptToTheSource()
        {
            string src = f.NewFile("env-src.txt", "enveloped file");
            string byCert = Path.Combine(f.Dir, "env-cert.env");
            string byKey = Path.Combine(f.Dir, "env-key.env");
            Ok(api.EnvelopFile(P(new { srcFile = src, outFile = byCert, certInfo = f.CertBase64, encAlg = Des3 })));
            Ok(api.EnvelopFileByKey(P(new { srcFile = src, dn = f.Dn, outFile = byKey })));
            // With no encAlg the content is enveloped with AES-256-CBC.
            Assert.Equal(CmsEnvelopedGenerator.Aes256Cbc, new CmsEnvelopedData(File.ReadAllBytes(byKey)).EncryptionAlgOid);
            foreach (string encFile in new[] { byCert, byKey })
            {
                string decFile = encFile + ".dec";
                // Envelopes built from the certificate and from the dn decrypt through the same
                // call, and each output must equal the source byte for byte.
                Ok(api.DecEnvelopedFile(P(new { encFile, decFile, strSymKeyEnvelope = "-" })));
                Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(decFile));
            }
        }

        [Fact]
        public void SignEncMsgsEnvelopesASignatureOfEachData()
        {
            JObject envelopes = (JObject)Ok(api.SignEncMsgs(P(new { datas = new[] { "m1", "m2" }, dn = f.Dn, certInfo = f.CertBase64, hashAlg = "SHA1", encAlg = Des3 })));
            Assert.Equal(2, envelopes.Count);
            foreach (JProperty envelope in envelopes.Properties())
            {
                // Opening each envelope gives an attached signature rather than the raw data, and
                // VerifyMsg accepts it as it is.
                string signature = (string)Ok(api.DecEnvelopedMsg(P(new { strSymKeyEnvelope = (string)envelope.Value })));
                Assert.Equal("VALID", (string)Ok(api.VerifyMsg(P(new { signVal = signature }))));
            }
        }

        [Fact]
        public void EncSignFileSignsAnSm2EnvelopeOfTheSignedSource()
        {
            string src = f.NewFile("encsign-src.txt", "secret file");
            string outFile = Path.Combine(f.Dir, "encsign.p7");
            // certInfo here is the SM2 certificate, while the signer is still the RSA certificate
            // named by dn.
            Ok(api.EncSignFile(P(new { srcFile = src, certInfo = f.Sm2CertBase64, encAlg = Des3, outFile, dn = f.Dn, hashAlg = "SHA1" })));

            Assert.Equal("VALID", new Sig().VerifyFileEncapsulated(outFile).Result);
            CmsSignedData outer = new CmsSignedData(File.ReadAllBytes(outFile));
            // The outer content is the SM2 envelope, and opening it with the fixture's SM2 key
            // yields a second signed message whose content is the source, so the layers run sign,
            // envelope, sign.
            CmsSignedData inner = new CmsSignedData(f.OpenSm2Envelope((byte[])outer.SignedContent.GetContent()));
            Assert.Equal(File.ReadAllBytes(src), (byte[])inner.SignedContent.GetContent());
        }

        [Fact]
        public void BadParametersGiveErrorJsonWithoutThrowing()
        {
            // Empty data is refused with Code 0x08000046 in the reply instead of an exception.
            Assert.Equal("0x08000046", Code(api.SignMsg(P(new { data = "", dn = f.Dn, hashAlg = "SHA1" }))));
            // Malformed JSON gives the last failure again.
            string failure = api.VerifyMsg(P(new { signVal = "bm90IGEgc2lnbmF0dXJl" }));
            Assert.Equal("0x400033", Code(failure));
            Assert.Equal(failure, api.VerifyMsg("{\"signVal\":"));
        }

        [Fact]
        public void GetSigPackPostsTheSignedSealOnceForEachUser()
        {
            // Binding to port 0 lets the system choose a free port; the listener stops at once so
            // the stub server can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using (WriteSourceServer server = new WriteSourceServer(port))
            {
                // Pointing this variable at the stub makes GetSigPack post to the local server;
                // sigPack is created only after the variable is set.
                Environment.SetEnvironmentVariable("PRIDEVIO_WRITESOURCE_URL", "http://127.0.0.1:" + port + "/UTCDPC/mobile/writeSource");
                PRIDEVIO_InterFace sigPack = new PRIDEVIO_InterFace();
                string seal = f.NewFile("seal.png", "seal picture");
                string parameters = P(new { pinCode = "1234", picID = seal, dnName = f.Dn, certPwd = "1234", userName = "user-" + f.Dn });

                Assert.Equal("success", (string)Ok(sigPack.GetSigPack(parameters)));
                // A second post with the same userName is refused with Code "-2" and a
                // duplicate-user-name message, so the reply is parsed directly instead of through
                // Ok.
                JObject again = JObject.Parse(sigPack.GetSigPack(parameters));
                Assert.Equal("-2", (string)again["Code"]);
                Assert.Equal("重复的用户名", (string)again["Message"]);

                // The server keeps each post by userName; the posted sealInfo is an attached
                // signature that verifies through VerifyMsg.
                string sealInfo = server.Records["user-" + f.Dn]["sealInfo"];
                Assert.Equal("VALID", (string)Ok(api.VerifyMsg(P(new { signVal = sealInfo }))));
                // An empty certPwd gives the same 0x08000046 code as empty data does.
                Assert.Equal("0x08000046", Code(sigPack.GetSigPack(P(new { pinCode = "1234", picID = seal, dnName = f.Dn, certPwd = "", userName = "u" }))));
            }
        }
    }
}
