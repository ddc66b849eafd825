/*
 * Tests FnUtil's static helpers by handing their output to Sig or to .NET's own hashing, RSA and
 * CMS classes, so each helper is checked against an independent result. Signatures come from the
 * certificate StoreFixture puts in the store, reached through Sig with f.Dn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CryptoKitLib;
using Pridevio.Security;
using Xunit;

namespace Security.Tests
{
    [Collection("store")]
    public class FnUtilTests
    {
        private readonly StoreFixture f;
        private readonly Sig sig = new Sig();

        public FnUtilTests(StoreFixture fixture)
        {
            f = fixture;
        }

        [Fact]
        public void FileHashIsBase64Sha1OfBytesOrFile()
        {
            string src = f.NewFile("hash.txt", "hash me");
            // The expected value is worked out independently: SHA-1 of the UTF-8 bytes, then
            // Base64.
            string expected = Convert.ToBase64String(SHA1.HashData(Encoding.UTF8.GetBytes("hash me")));
            Assert.Equal(expected, FnUtil.GetFileHash(Encoding.UTF8.GetBytes("hash me")));
            // File.WriteAllText writes UTF-8 without a BOM, so the file bytes equal the bytes
            // hashed above and both overloads must agree.
            Assert.Equal(expected, FnUtil.GetFileHash(src));
        }

        [Fact]
        public void ResetSigDataGivesTheRsaSignatureOfADetachedFileSignature()
        {
            string src = f.NewFile("reset.txt", "watermarked file");
            string detached = (string)sig.SignFileDetached(src, null, f.Dn).Result;
            // ResetSigData returns the bare signature bytes; VerifyData succeeding over the file
            // bytes shows they sign the content directly, with SHA-1 and PKCS#1 v1.5 padding.
            byte[] signature = FnUtil.ResetSigData(detached);
            using (RSA publicKey = f.Cert.GetRSAPublicKey())
            {
                Assert.True(publicKey.VerifyData(File.ReadAllBytes(src), signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));
            }
        }

        [Fact]
        public void SetAnyThingToAsn1AttachesContentToADetachedSignature()
        {
            string src = f.NewFile("attach.txt", "content to attach");
            string detached = (string)sig.SignFileDetached(src, null, f.Dn).Result;
            string attached = Path.Combine(f.Dir, "attach.p7");
            // Putting the file bytes into the detached signature turns it into an encapsulated
            // one, which is written out and then verified as a file.
            FnUtil.BytesToFile(FnUtil.SetAnyThingToAsn1(File.ReadAllBytes(src), detached), attached);
            Assert.Equal("VALID", sig.VerifyFileEncapsulated(attached).Result);
        }

        [Fact]
        public void ConversionsRoundTrip()
        {
            string path = Path.Combine(f.Dir, "bytes.bin");
            FnUtil.BytesToFile(FnUtil.StrToBytes("中文 text"), path);
            // Non-ASCII text has to survive the round trip through bytes and a file.
            Assert.Equal("中文 text", FnUtil.BytesToStr(File.ReadAllBytes(path)));
            Assert.Equal(new List<string> { "a", "b" }, FnUtil.ToList("[\"a\",\"b\"]"));
        }

        [Fact]
        public void UtilSignMsgsSignsOrEnvelopesEachDistinctInput()
        {
            CryptoAgentClass agent = new CryptoAgentClass();
            // "p" appears twice to show that duplicates collapse to one key.
            List<string> datas = new List<string> { "p", "q", "p" };

            // Mode 1 gives attached signatures keyed by distinct input, in first-seen order.
            Dictionary<string, string> attached = FnUtil.Util_SignMsgs(1, agent, datas);
            Assert.Equal(new[] { "p", "q" }, attached.Keys);
            Assert.Equal("VALID", sig.VerifyMsgEncapsulated(attached["q"]).Result);

            // Mode 2 gives detached signatures, which verify against their data.
            Dictionary<string, string> detached = FnUtil.Util_SignMsgs(2, agent, datas);
            Assert.Equal("VALID", sig.VerifyMsgDetached(detached["p"], "p").Result);

            EnvelopedCms envelope = new EnvelopedCms();
            // Mode 3 gives Base64 CMS envelopes; Decrypt with no certificates given searches the
            // user's stores, where the fixture's certificate and key are.
            envelope.Decode(Convert.FromBase64String(FnUtil.Util_SignMsgs(3, agent, datas)["q"]));
            envelope.Decrypt();
            Assert.Equal("q", Encoding.UTF8.GetString(envelope.ContentInfo.Content));

            // Mode 4 gives an empty dictionary rather than an error.
            Assert.Empty(FnUtil.Util_SignMsgs(4, agent, datas));
        }
    }
}
