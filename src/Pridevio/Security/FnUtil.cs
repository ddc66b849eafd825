/*
 * Static helpers for signing work: SHA-1 hashes of bytes or files as Base64, reading raw octets
 * from a Base64 PKCS#7 signature, rebuilding such a signature with record bytes embedded as its
 * content, writing bytes to a file, UTF-8 and JSON conversions, and batching calls to a CryptoKit
 * agent. ResetSigData and SetAnyThingToAsn1 both decode the same Base64 ContentInfo and walk into
 * SignedData by fixed element positions rather than by tag. The methods share no state, and none
 * has to be called before another.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using CryptoKitLib;
using System.Collections.Generic;
using System.Text;
using Org.BouncyCastle.Asn1;
using Pridevio.Utils;

namespace Pridevio.Security
{
    /// <summary>
    /// 加密功能类 FnUtil
    /// </summary>
    public class FnUtil
    {
        /// <summary>
        /// 获取字节数据HASH值
        /// </summary>
        /// <param name="filebts">数据</param>
        /// <returns>结果集</returns>
        public static string GetFileHash(byte[] filebts)
        {
            // SHA-1 gives 20 bytes, so the Base64 result is always 28 characters long and ends in
            // a single "=".
            SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
            var filehash = sha1.ComputeHash(filebts);
            var base64str = Convert.ToBase64String(filehash);
            return base64str;
        }

        /// <summary>
        /// 获取文件HASH值
        /// </summary>
        /// <param name="filepath">文件</param>
        /// <returns>结果集</returns>
        public static string GetFileHash(string filepath)
        {

            SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
            // The whole file is read into memory before hashing, and an unreadable or absent path
            // throws from File.ReadAllBytes to the caller.
            var filebts = File.ReadAllBytes(filepath);
            var filehash = sha1.ComputeHash(filebts);
            var base64str = Convert.ToBase64String(filehash);
            return base64str;
        }

        /// <summary>
        /// 获取水印信息 Content-info
        /// </summary>
        /// <param name="sdata">sigdata Base64String</param>
        /// <returns>水印数据</returns>
        public static byte[] ResetSigData(string sdata)
        {
            // Stays null whenever a count check below fails, so a structure that is too short
            // yields null rather than an exception.
            byte[] watermarkbts = null;
            /// <summary>
            ///ContentInfo ::= SEQUENCE {
            /// contentType ContentType,
            /// content[0] EXPLICIT ANY DEFINED BY contentType OPTIONAL
            ///  }
            /// </summary>
            Asn1Sequence contentInfo = Asn1Sequence.GetInstance(Convert.FromBase64String(sdata));
            if (contentInfo.Count >= 2)
            {
                /// <summary>
                ///    8)SignedData ::= SEQUENCE {
                ///    version Version,
                ///    digestAlgorithms DigestAlgorithmIdentifiers,            >0
                ///    contentInfo ContentInfo,
                ///    certificates [0] IMPLICIT ExtendedCertificatesAndCertificates OPTIONAL,
                ///    crls [1] IMPLICIT CertificateRevocationLists OPTIONAL,
                ///    signerInfos SignerInfos
                ///    }
                /// </summary>
                Asn1Sequence signeddata = Asn1Sequence.GetInstance(Asn1TaggedObject.GetInstance(contentInfo[1]).GetObject());
                // At least five elements are needed so that index 4 exists before it is read.
                if (signeddata.Count >= 5)
                {
                    /// <summary>
                    ///    SignerInfos ::= SET OF SignerInfo
                    ///    SignerInfo ::= SEQUENCE { 0:version Version,
                    ///    issuerAndSerialNumber IssuerAndSerialNumber,     1:
                    ///    digestAlgorithm DigestAlgorithmIdentifier,    2:
                    ///    authenticatedAttributes [0] IMPLICIT Attributes OPTIONAL,3:
                    ///    digestEncryptionAlgorithm DigestEncryptionAlgorithmIdentifier,4:
                    ///    encryptedDigest EncryptedDigest,
                    ///    unauthenticatedAttributes [1] IMPLICIT Attributes OPTIONAL
                    /// 5:OPTIONAL < SameType > OptionalEntry)
                    /// }
                    /// Attribute ::= SEQUENCE {0
                    /// attrType OBJECT IDENTIFIER,1
                    /// attrValues SET OF AttributeValue 2
                    /// }
                    /// AttributeValue ::= ANY
                    /// </summary>
                    Asn1Sequence signerInfos = (Asn1Sequence)Asn1Set.GetInstance(signeddata[4])[0];
                    if (signerInfos.Count >= 5)
                    {
                        // Element 4 of the SignerInfo is returned as raw octets, and GetInstance
                        // throws if that element is not an OCTET STRING.
                        watermarkbts = Asn1OctetString.GetInstance(signerInfos[4]).GetOctets();
                    }
                }
            }
            return watermarkbts;
        }
        /// <summary>
        /// 设置对象数据到签名中
        /// </summary>
        /// <param name="recdata">记录数据</param>
        /// <param name="sdata">微签名数据</param>
        /// <returns>合成后的签名数据</returns>
        public static byte[] SetAnyThingToAsn1(byte[] recdata, string sdata)
        {
            // This outer catch turns any parse or build failure, such as bad Base64 or too few
            // elements, into a null return.
            try
            {
                // Unwraps the signature the same way ResetSigData does: decode, take element 1,
                // strip the [0] tag, and read SignedData.
                Asn1Sequence obj = Asn1Sequence.GetInstance(Asn1TaggedObject.GetInstance(Asn1Sequence.GetInstance(Convert.FromBase64String(sdata))[1]).GetObject());
                // Element 2 of SignedData is the inner ContentInfo, and its existing elements are
                // copied so new content can be appended.
                Asn1Sequence asn1Sequence = Asn1Sequence.GetInstance(obj[2]);
                Asn1EncodableVector contentInfo = Asn1EncodableVector.FromEnumerable(asn1Sequence);
                // Appends the record bytes as [0] EXPLICIT OCTET STRING, so the rebuilt signature
                // carries them as encapsulated content.
                contentInfo.Add(new DerTaggedObject(0, new DerOctetString(recdata)));
                asn1Sequence = new DerSequence(contentInfo);
                // Rebuilt in the order version, digest algorithms, new ContentInfo, element 3 as a
                // tagged object, then element 4 as a set. Elements past index 4 are not copied,
                // and a mismatched type at any of these positions throws and ends in null.
                Asn1EncodableVector signedInfo = new Asn1EncodableVector();
                signedInfo.Add(DerInteger.GetInstance(obj[0]));
                signedInfo.Add(Asn1Set.GetInstance(obj[1]));
                signedInfo.Add(asn1Sequence);
                signedInfo.Add(Asn1TaggedObject.GetInstance(obj[3]));
                signedInfo.Add(Asn1Set.GetInstance(obj[4]));
                Asn1EncodableVector encodableVector = new Asn1EncodableVector();
                // This is the PKCS#7 signedData content type, which wraps the rebuilt SignedData
                // under tag [0].
                encodableVector.Add(new DerObjectIdentifier("1.2.840.113549.1.7.2"));
                encodableVector.Add(new DerTaggedObject(0, new DerSequence(signedInfo)));
                MemoryStream memoryStream = null;
                Asn1OutputStream asn1OutputStream = null;
                try
                {
                    // On success the DER-encoded bytes are returned from inside both using blocks,
                    // so the streams are disposed after ToArray has run.
                    using (memoryStream = new MemoryStream())
                    {
                        using (asn1OutputStream = new Asn1OutputStream(memoryStream))
                        {
                            asn1OutputStream.WriteObject(new DerSequence(encodableVector));
                            if (memoryStream != null)
                                return memoryStream.ToArray();
                        }
                    }
                }
                catch
                {
                    try
                    {
                        // If writing fails, both streams are closed best-effort with their errors
                        // swallowed, and control falls through to the final null.
                        asn1OutputStream.Close();
                    }
                    catch
                    {
                    }
                    try
                    {
                        memoryStream.Close();
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
                return null;
            }
            // Reached only when writing the output failed and the inner catch handled it.
            return null;
        }
        /// <summary>
        /// 字节流转换到文件
        /// </summary>
        /// <param name="outBytes">字节流</param>
        /// <param name="outFile">输出文件</param>
        public static void BytesToFile(byte[] outBytes, string outFile)
        {
            try
            {
                // FileMode.Create overwrites an existing file, or creates it if it is absent.
                using (FileStream fs = new FileStream(outFile, FileMode.Create, FileAccess.Write))
                {
                    // A failure here or in opening is thrown on to the caller.
                    fs.Write(outBytes, 0, outBytes.Length);
                }
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// 把字符串转为字节
        /// </summary>
        /// <param name="data">待转换的字符串</param>
        /// <returns>转换后字节数组</returns>
        public static byte[] StrToBytes(string data)
        {
            // A null string throws ArgumentNullException.
            return Encoding.UTF8.GetBytes(data);
        }
        /// <summary>
        /// 把字节转为字符串
        /// </summary>
        /// <param name="data">待转换的字节</param>
        /// <returns>转换后字符串</returns>
        public static string BytesToStr(byte[] data)
        {
            return Encoding.UTF8.GetString(data);
        }
        /// <summary>
        /// 将字符串转列表
        /// </summary>
        /// <param name="liststr">字符串数组</param>
        /// <returns>结果集</returns>
        public static List<string> ToList(Object liststr)
        {
            // The object's ToString() text must be a JSON array of strings, and a null argument
            // throws NullReferenceException.
            return JsonUtil.Deserialize<List<string>>(liststr.ToString());
        }

        /// <summary>
        /// 对数据进行签名/加密
        /// </summary>
        /// <param name="type">操作类型 1：p7签名 2.分离签名 3.p7加密</param>
        /// <param name="cryptAgent">类</param>
        /// <param name="datas">需要计算的数据</param>
        /// <returns>签名值</returns>
        public static Dictionary<string, string> Util_SignMsgs(int type, CryptoKitLib.CryptoAgentClass cryptAgent, List<string> datas)
        {
            // Results are keyed by the input string, so the caller looks up each signature by the
            // data it signed.
            Dictionary<string, string> list = new Dictionary<string, string>();
            // Type 1 is attached signing, 2 is detached signing, and 3 is enveloping, while any
            // other value returns an empty dictionary without calling the agent.
            switch (type)
            {
                case 1:
                    foreach (var item in datas)
                    {
                        var sdata = cryptAgent.CFCA_SignMessage(item);
                        // A duplicate input still triggers an agent call, but only the first
                        // result is kept. For example, ["a","a","b"] makes three calls and gives
                        // two entries.
                        if (!list.ContainsKey(item))
                            list.Add(item, sdata);
                    }
                    break;
                case 2:
                    foreach (var item in datas)
                    {
                        var sdata = cryptAgent.CFCA_SignMessageDetached(item);
                        if (!list.ContainsKey(item))
                            list.Add(item, sdata);
                    }
                    break;
                case 3:
                    foreach (var item in datas)
                    {
                        var sdata = cryptAgent.CFCA_EnvelopeMessage(item);
                        if (!list.ContainsKey(item))
                            list.Add(item, sdata);
                    }
                    break;
                // An unknown type leaves the dictionary empty, and a null datas list is not
                // touched in this case.
                default:
                    break;
            }
            return list;
        }
    }
}
