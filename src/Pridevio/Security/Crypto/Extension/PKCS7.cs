/*
 * Assembles a DER SignedData around a signature computed elsewhere. The order of use is fixed.
 * Construct with the chain and hash name, and optionally take getAuthenticatedAttributeBytes for
 * the signer to sign. Pass the signature, optional content and algorithm to SetExternalDigest,
 * then call GetEncodedPKCS7 with the same secondDigest or none. Encoding before SetExternalDigest
 * fails, because the algorithm is still null.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using ContentInfo = Org.BouncyCastle.Asn1.Cms.ContentInfo;

namespace Pridevio.Security.Crypto.Extension
{
    /// <summary>
    /// PKCS#7 签名数据：签名值由外部（IExternalSignature）算出后放入
    /// SignedData 依次为 version、digestAlgorithms、contentInfo、certificates [0]、signerInfos
    /// </summary>
    public class PKCS7
    {
        private readonly X509Certificate[] certChain;

        private readonly AlgorithmIdentifier digestAlgorithm;

        //签名值
        private byte[] digest;

        //包含的原文，为空时是分离式签名
        private byte[] RSAdata;

        private string digestEncryptionAlgorithm;

        /// <summary>
        /// privKey 为空：签名由外部完成
        /// </summary>
        public PKCS7(ICipherParameters privKey, X509Certificate[] certChain, string hashAlgorithm, bool hasRSAdata)
        {
            this.certChain = certChain;
            // The hash name becomes an OID with NULL parameters; this one identifier goes both in
            // the digestAlgorithms set and in the SignerInfo.
            this.digestAlgorithm = new AlgorithmIdentifier(DigestUtilities.GetObjectIdentifier(hashAlgorithm), DerNull.Instance);
        }

        /// <summary>
        /// 签名属性 contentType = data、messageDigest = secondDigest 的 DER SET
        /// </summary>
        public byte[] getAuthenticatedAttributeBytes(byte[] secondDigest)
        {
            // The signer must sign exactly these bytes: GetEncodedPKCS7(secondDigest) rebuilds the
            // same set into the SignerInfo, so passing a different secondDigest there makes
            // verification fail.
            return GetAuthenticatedAttributes(secondDigest).GetEncoded(Asn1Encodable.Der);
        }

        private Asn1Set GetAuthenticatedAttributes(byte[] secondDigest)
        {
            return new DerSet(
                new Attribute(CmsAttributes.ContentType, new DerSet(CmsObjectIdentifiers.Data)),
                new Attribute(CmsAttributes.MessageDigest, new DerSet(new DerOctetString(secondDigest))));
        }

        public void SetExternalDigest(byte[] digest, byte[] RSAdata, string digestEncryptionAlgorithm)
        {
            this.digest = digest;
            this.RSAdata = RSAdata;
            this.digestEncryptionAlgorithm = digestEncryptionAlgorithm;
        }

        /// <summary>
        /// 无签名属性：签名直接覆盖原文
        /// </summary>
        public byte[] GetEncodedPKCS7()
        {
            return GetEncodedPKCS7(null);
        }

        public byte[] GetEncodedPKCS7(byte[] secondDigest)
        {
            Asn1EncodableVector certs = new Asn1EncodableVector();
            foreach (X509Certificate cert in certChain)
            {
                certs.Add(cert.CertificateStructure);
            }
            // The first chain certificate is the signer, named by issuer and serial number; an
            // empty chain throws here.
            X509Certificate signer = certChain[0];
            // "RSA" is mapped to Consts.OidRSA; any other value must already be a dotted OID
            // string.
            string encOid = digestEncryptionAlgorithm == "RSA" ? Consts.OidRSA : digestEncryptionAlgorithm;
            // With secondDigest null the SignerInfo has no signed attributes, so the signature
            // must cover the content itself; otherwise it covers the attribute set.
            SignerInfo signerInfo = new SignerInfo(
                new SignerIdentifier(new IssuerAndSerialNumber(signer.IssuerDN, signer.SerialNumber)),
                digestAlgorithm,
                secondDigest == null ? null : GetAuthenticatedAttributes(secondDigest),
                new AlgorithmIdentifier(new DerObjectIdentifier(encOid), DerNull.Instance),
                new DerOctetString(digest),
                null);
            // Null RSAdata leaves the content absent, giving a detached signature.
            ContentInfo content = new ContentInfo(CmsObjectIdentifiers.Data, RSAdata == null ? null : new DerOctetString(RSAdata));
            SignedData signedData = new SignedData(new DerSet(digestAlgorithm), content, new DerSet(certs), null, new DerSet(signerInfo));
            // The SignedData is wrapped in an outer ContentInfo typed signedData, the usual PKCS#7
            // form.
            return new ContentInfo(CmsObjectIdentifiers.SignedData, signedData).GetDerEncoded();
        }
    }
}
