/*
 * Wraps BouncyCastle CMS to build and open enveloped (encrypted) and signed data, for strings
 * carried as Base64 and for files or byte arrays. Certificates and keys from .NET X509Certificate2
 * become BouncyCastle objects through ConvertToX509Certificate and GetRsaPrivateKey, or are read
 * from Base64 DER through GetAsymmetricKey, before any CMS work starts. Generated CMS objects are
 * re-encoded as a ContentInfo sequence by GetEncodedPKCS7. Verification goes through
 * VerifySignatures, which checks each signer against the certificates embedded in the signature.
 * Most public methods catch exceptions, log them through the shared static logger and return an
 * empty string, null or false instead of throwing.
 */
using System.IO;

using Pridevio.Utils.NLog;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Pridevio.Security.Crypto.Extension;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.Crypto.Encodings;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto.Parameters;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace Pridevio.Security
{
    //BouncyCastle工具类
    internal class BCUtil
    {
        #region "Util"

        //缓冲大小
        private const int BufferSize = 4000;
        //预估大小
        private const int EstimatedSize = 104000;
        /// <summary>
        /// Shared by all static methods; most caught exceptions are written here with a method tag
        /// and the full exception text, which is the only trace a failure leaves, since callers
        /// just see an empty, null or false result.
        /// </summary>
        private static NLogger logger = NLogger.GetInstance();
        /// <summary>
        /// Classifies a file by trying parsers in turn: -1 if the file does not exist, 1 if its
        /// bytes open as CMS signed data, 2 if not signed but they open as enveloped data, 0
        /// otherwise. Signed is tried first, so bytes both parsers accept count as 1. Parse errors
        /// are swallowed without logging.
        /// </summary>
        public static int CheckFileType(string srcFile)
        {
            int flag = 0;
            if (File.Exists(srcFile))
            {
                byte[] srcData = File.ReadAllBytes(srcFile);
                bool isSigned = false;

                //数字签名?
                try
                {
                    // Only the constructor matters; a throw here is taken to mean the bytes are
                    // not signed data, and the parser object itself is discarded.
                    new CmsSignedDataParser(srcData);
                    isSigned = true;
                }
                catch
                {
                }
                if (isSigned)
                {
                    flag = 1;
                }
                else
                {
                    //数字信封?
                    try
                    {
                        new CmsEnvelopedDataParser(srcData);
                        flag = 2;
                    }
                    catch
                    {
                    }
                }
            }
            else
            {
                flag = -1;
            }
            return flag;
        }

        //检查文件是否是一个数字签名结构
        public static bool CheckIsSignedFile(string srcFile)
        {
            //读取文件流
            byte[] srcData = File.ReadAllBytes(srcFile);
            //拿Asn1分析器
            new Asn1StreamParser(srcData);
            //数字签名?
            try
            {
                // The file read above sits outside the try, so a missing or unreadable file throws
                // to the caller; only a parser failure here becomes false.
                new CmsSignedDataParser(srcData);
                return true;
            }
            catch
            {
            }
            return false;
        }

        //检查文件是否是一个数字信封形式
        public static bool CheckIsEnvelopedFile(string srcFile)
        {
            // A missing or unreadable file throws from here to the caller instead of returning
            // false.
            byte[] srcData = File.ReadAllBytes(srcFile);
            new Asn1StreamParser(srcData);
            try
            {
                new CmsEnvelopedDataParser(srcData);
                return true;
            }
            catch
            {
            }
            return false;
        }

        #endregion "Util"

        #region "数字信封(GB/T 20518—2006)"

        //数字信封格式 加密方法 传入X509(X509 BC)
        public static string EnvelopMsg(string srcMsg, X509Certificate2 encCert, string encOid)
        {
            // Any exception from the conversion is not caught here and reaches the caller; only
            // the enveloping step below logs and returns an empty string.
            X509Certificate recCert = ConvertToX509Certificate(encCert);
            return EnvelopMsg(srcMsg, recCert, encOid);
        }

        //数字信封格式 加密方法 传入X509(X509 BC)
        public static string[] EnvelopMsg(string[] srcMsgList, X509Certificate2 encCert, string encOid)
        {
            // The certificate is converted once and reused for every message in the list.
            X509Certificate recCert = ConvertToX509Certificate(encCert);
            int msgCount = srcMsgList.Length;
            string[] decDataList = new string[msgCount];

            // Each message is enveloped on its own, so a failure leaves an empty string at that
            // index while the rest still run; the result keeps the input's length and order.
            for (int i = 0; i < msgCount; i++)
            {
                decDataList[i] = EnvelopMsg(srcMsgList[i], recCert, encOid);
            }
            return decDataList;
        }

        //数字信封格式 加密私有方法 传入X509(X509 BC)
        private static string EnvelopMsg(string srcMsg, X509Certificate recCert, string encOid)
        {
            string encString = string.Empty;
            try
            {
                // Encrypts the UTF-8 bytes of srcMsg under a content key that the generator
                // creates for this call and wraps with the recipient certificate's public key;
                // encOid is passed straight to Generate to choose the content cipher.
                CmsEnvelopedDataGenerator envGenerator = new CmsEnvelopedDataGenerator();
                CmsProcessableByteArray content = new CmsProcessableByteArray(ConvertToBytes(srcMsg));

                envGenerator.AddKeyTransRecipient(recCert);

                CmsEnvelopedData encData = envGenerator.Generate(content, encOid);

                // The result is re-encoded as a ContentInfo and returned as Base64 text; after any
                // exception the caller gets an empty string, never null.
                encString = Base64.ToBase64String(GetEncodedPKCS7(encData));
            }
            catch (Exception ex)
            {
                logger.Error("EnvelopMsg Err:" + ex);
            }
            return encString;
        }

        //数字信封格式 加密方法 传入公钥(Base64)
        public static string EnvelopMsgAsym(string srcMsg, string keyBase64, string encOid)
        {
            string encString = string.Empty;
            try
            {
                CmsEnvelopedDataGenerator envGenerator = new CmsEnvelopedDataGenerator();
                CmsProcessableByteArray content = new CmsProcessableByteArray(ConvertToBytes(srcMsg));

                //用关键字转换
                AsymmetricKeyParameter key = GetAsymmetricKey(keyBase64, false);

                // A bare public key carries no certificate to identify the recipient, so the 16
                // bytes of a new random GUID become its key identifier; it differs on every call,
                // and the decryption methods here do not match on it but open every recipient.
                byte[] keyId = Guid.NewGuid().ToByteArray();

                envGenerator.AddKeyTransRecipient(key, keyId);

                Org.BouncyCastle.Cms.CmsEnvelopedData encData = envGenerator.Generate(content, encOid);

                encString = Base64.ToBase64String(GetEncodedPKCS7(encData));
            }
            catch (Exception ex)
            {
                logger.Error("EnvelopMsg Err:" + ex);
            }
            return encString;
        }

        //数字信封格式 解密方法 传入X509
        public static string DecryptMsg(string encData, X509Certificate2 encCert)
        {
            // GetRsaPrivateKey returns null for a certificate without a private key, which the
            // overload below turns into an empty string; it runs outside any try, so an exception
            // from the key export reaches the caller.
            AsymmetricKeyParameter privateKey = GetRsaPrivateKey(encCert);
            return DecryptMsg(encData, privateKey);
        }

        //数字信封格式 解密私有方法 传入X509(X509 BC)
        //privateKey:可以是(AsymmetricKey | RsaPrivateKey | 非对称密钥)
        private static string DecryptMsg(string encData, AsymmetricKeyParameter privateKey)
        {
            string decString = string.Empty;
            try
            {
                // A null key skips decryption and returns an empty string without logging.
                if (privateKey != null)
                {
                    // encData must be Base64 of an enveloped ContentInfo such as EnvelopMsg
                    // produces.
                    CmsEnvelopedData data = new CmsEnvelopedData(Base64.Decode(encData));
                    // Every recipient is opened with the same key and decString is overwritten
                    // each time, so the last one decoded wins; if a recipient throws, the
                    // exception is logged and whatever was decoded before it is returned, or an
                    // empty string if nothing was.
                    foreach (RecipientInformation recInfo in data.GetRecipientInfos().GetRecipients())
                    {
                        decString = ConvertToString(recInfo.GetContent(privateKey));
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("DecryptMsg Err:" + ex);
            }
            return decString;
        }

        //数字信封格式 解密方法 传入私钥
        public static string DecryptMsg(string encData, AsymmetricAlgorithm privateKey)
        {
            string decString = string.Empty;
            try
            {
                if (privateKey != null)
                {
                    CmsEnvelopedData data = new CmsEnvelopedData(Base64.Decode(encData));

                    foreach (RecipientInformation recInfo in data.GetRecipientInfos().GetRecipients())
                    {
                        // Each recipient is cast to key-transport information and its content
                        // stream read fully using the .NET key; any other recipient type makes the
                        // cast throw, which is logged and ends the loop.
                        decString = ConvertToString(CmsUtilities.StreamToByteArray(((KeyTransRecipientInformation)recInfo).GetContentStream(privateKey).ContentStream));
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("DecryptMsg Err:" + ex);
            }
            return decString;
        }

        //数字信封格式 解密方法 传入私钥(Base64)
        public static string DecryptMsgAsym(string encData, string keyBase64)
        {
            //用关键字转换
            AsymmetricKeyParameter key = GetAsymmetricKey(keyBase64, true);
            // keyBase64 must be Base64 of a DER private key that PrivateKeyFactory accepts; it is
            // parsed outside any try, so bad Base64 or key bytes throw to the caller.
            return DecryptMsg(encData, key);
        }

        #endregion "数字信封(GB/T 20518—2006)"

        #region "数字信封(File)"

        //加密文件
        public static bool EnvelopFile(string srcFile, string encFile, X509Certificate2 encCert, string encOid)
        {
            // Certificate conversion is not inside the try of the overload, so its exceptions
            // reach the caller instead of returning false.
            X509Certificate recCert = ConvertToX509Certificate(encCert);
            return EnvelopFile(srcFile, encFile, recCert, encOid);
        }

        //加密文件
        private static bool EnvelopFile(string srcFile, string encFile, X509Certificate recCert, string encOid)
        {
            bool res = false;
            try
            {
                //创建一个新的信封数据流生成器
                CmsEnvelopedDataStreamGenerator dataGen = new CmsEnvelopedDataStreamGenerator();

                //添加接收者证书
                dataGen.AddKeyTransRecipient(recCert);

                //读取源文件
                byte[] srcData = File.ReadAllBytes(srcFile);

                //用内存流,就是分配内存的方法
                using (MemoryStream bOut = new MemoryStream())
                {
                    //开启写入流
                    using (Stream outStream = dataGen.Open(bOut, encOid))
                    {
                        // The whole file is read into memory and written to the encrypting stream;
                        // closing that stream at the end of the using finishes encryption and
                        // writes the closing structures into bOut, so bOut may only be copied
                        // after this block.
                        outStream.Write(srcData, 0, srcData.Length);
                    }

                    //将数据写入文件
                    using (FileStream fOut = new FileStream(encFile, FileMode.Create, FileAccess.Write))
                    {
                        // encFile is created or truncated only after encryption has finished, so a
                        // failure before this point leaves any existing file untouched and returns
                        // false.
                        bOut.WriteTo(fOut);
                    }
                }
                res = true;
            }
            catch (Exception ex)
            {
                logger.Error("EnvelopFile Err:" + ex);
            }

            return res;
        }

        /// <summary>
        /// Byte-array form of the certificate overload: the same streaming generator is used, but
        /// the envelope is returned rather than written to disk, and failure yields null rather
        /// than false.
        /// </summary>
        public static byte[] EnvelopFile(byte[] srcFile, X509Certificate recCert, string encOid)
        {
            byte[] res = null;
            try
            {
                //创建一个新的信封数据流生成器
                CmsEnvelopedDataStreamGenerator dataGen = new CmsEnvelopedDataStreamGenerator();

                //添加接收者证书
                dataGen.AddKeyTransRecipient(recCert);

                //用内存流,就是分配内存的方法
                using (MemoryStream bOut = new MemoryStream())
                {
                    //开启写入流
                    using (Stream outStream = dataGen.Open(bOut, encOid))
                    {
                        outStream.Write(srcFile, 0, srcFile.Length);
                    }

                    // ToArray runs after the inner using has closed the generator stream, so the
                    // returned envelope is complete.
                    res = bOut.ToArray();
                }
            }
            catch (Exception ex)
            {
                logger.Error("EnvelopFile Err:" + ex);
            }

            return res;
        }

        //文件加密信封格式 传入公钥(Base64) 写入加密文件
        public static bool EnvelopFileAsym(string srcFile, string encFile, string keyBase64, string encOid)
        {
            bool res = false;
            try
            {
                //用关键字转换
                AsymmetricKeyParameter key = GetAsymmetricKey(keyBase64, false);

                // As in EnvelopMsgAsym, the 16 bytes of a new random GUID become the recipient key
                // identifier.
                byte[] keyId = Guid.NewGuid().ToByteArray();

                //创建一个新的信封数据流生成器
                CmsEnvelopedDataStreamGenerator dataGen = new CmsEnvelopedDataStreamGenerator();
                dataGen.AddKeyTransRecipient(key, keyId);

                //读取源文件
                byte[] srcData = File.ReadAllBytes(srcFile);

                //用内存流,就是分配内存的方法
                using (MemoryStream bOut = new MemoryStream())
                {
                    //开启写入流
                    using (Stream outStream = dataGen.Open(bOut, encOid))
                    {
                        outStream.Write(srcData, 0, srcData.Length);
                    }

                    //将数据写入文件
                    using (FileStream fOut = new FileStream(encFile, FileMode.Create, FileAccess.Write))
                    {
                        // Written only after the encrypting stream has closed; an error at any
                        // earlier step, including key parsing, returns false and leaves encFile
                        // unwritten.
                        bOut.WriteTo(fOut);
                    }
                }
                res = true;
            }
            catch (Exception ex)
            {
                logger.Error("EnvelopFileAsym Err:" + ex);
            }

            return res;
        }

        //DER格式 解密文件 传入X509
        public static bool DecryptFile(string encFile, string decFile, X509Certificate2 encCert)
        {
            // A certificate without a private key gives null, and the overload then returns false
            // without creating decFile.
            AsymmetricKeyParameter privateKey = GetRsaPrivateKey(encCert);
            return DecryptFile(encFile, decFile, privateKey);
        }

        //数字信封格式 解密私有方法 传入X509(X509 BC)
        //privateKey:可以是(AsymmetricKey | RsaPrivateKey | 非对称密钥)
        private static bool DecryptFile(string encFile, string decFile, AsymmetricKeyParameter privateKey)
        {
            bool res = false;
            try
            {
                if (privateKey != null)
                {
                    // The whole encrypted file is loaded into memory before the parser reads its
                    // recipient information.
                    CmsEnvelopedDataParser ep = new CmsEnvelopedDataParser(File.ReadAllBytes(encFile));
                    ICollection recipients = ep.GetRecipientInfos().GetRecipients();

                    // decFile is created or truncated before any recipient is decrypted, so a
                    // failure during decryption returns false and can leave it empty or partly
                    // written.
                    using (FileStream fOut = new FileStream(decFile, FileMode.Create, FileAccess.Write))
                    {
                        // Each recipient's decrypted content is appended to decFile in turn.
                        foreach (RecipientInformation recipient in recipients)
                        {
                            byte[] recData = Streams.ReadAll(recipient.GetContentStream(privateKey).ContentStream);
                            fOut.Write(recData, 0, recData.Length);
                        }
                        // Also true when there are no recipients, in which case decFile is left
                        // empty.
                        res = true;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("DecryptFile Err:" + ex);
            }

            return res;
        }

        /// <summary>
        /// Reads encFile fully and hands the bytes to the byte-array overload; a null key returns
        /// false before the file is read, and any read error is logged as false.
        /// </summary>
        public static bool DecryptFile(string encFile, string decFile, AsymmetricAlgorithm privateKey)
        {
            bool res = false;
            try
            {
                if (privateKey != null)
                {
                    res = DecryptFile(File.ReadAllBytes(encFile), decFile, privateKey);
                }
            }
            catch (Exception ex)
            {
                logger.Error("DecryptFile Err:" + ex);
            }

            return res;
        }

        /// <summary>
        /// Same steps as the key-parameter file overload, but each recipient is cast to
        /// key-transport information and opened with the .NET key; another recipient type throws,
        /// which is logged and returns false.
        /// </summary>
        public static bool DecryptFile(byte[] encData, string decFile, AsymmetricAlgorithm privateKey)
        {
            bool res = false;
            try
            {
                if (privateKey != null)
                {
                    CmsEnvelopedDataParser ep = new CmsEnvelopedDataParser(encData);
                    ICollection recipients = ep.GetRecipientInfos().GetRecipients();

                    using (FileStream fOut = new FileStream(decFile, FileMode.Create, FileAccess.Write))
                    {
                        foreach (KeyTransRecipientInformation recipient in recipients)
                        {
                            byte[] recData = Streams.ReadAll(recipient.GetContentStream(privateKey).ContentStream);
                            fOut.Write(recData, 0, recData.Length);
                        }
                        res = true;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("DecryptFile Err:" + ex);
            }

            return res;
        }

        //文件解密信封格式 传入私钥(Base64) 写入解密文件
        public static bool DecryptFileAsym(string encData, string decFile, string keyBase64)
        {
            //用关键字转换
            AsymmetricKeyParameter key = GetAsymmetricKey(keyBase64, true);
            // encData here is the path of the encrypted file, not its content; bad Base64 or key
            // bytes throw from GetAsymmetricKey above, outside any try.
            return DecryptFile(encData, decFile, key);
        }

        #endregion "数字信封(File)"

        #region "数字签名(GB/T 20518—2006)"

        //数字签名格式 PKCS1签名方法
        public static string SignMsgPKCS1(string data, X509Certificate2 xcert, string hashAlg)
        {
            byte[] signData = null;

            using (RSACryptoServiceProvider key = new RSACryptoServiceProvider())
            {
                // The private RSA parameters are exported and imported into a new provider so
                // SignData can take the hash name as a string; nothing here catches failures, so a
                // certificate without an RSA private key or with a non-exportable key throws to
                // the caller.
                key.ImportParameters(xcert.GetRSAPrivateKey().ExportParameters(true));
                // The result is a bare PKCS#1 v1.5 RSA signature over the UTF-8 bytes, with no CMS
                // wrapper or certificate, returned as Base64.
                signData = key.SignData(Encoding.UTF8.GetBytes(data), hashAlg);
            }

            if (signData != null)
            {
                return Convert.ToBase64String(signData);
            }
            else
                return null;
        }

        //数字签名格式 签名方法 传入X509Certificate2
        //数字签名 编码后 返回编码后字符串
        public static string SignMsg(string data, X509Certificate2 xcert, string hashAlg, bool encapsulate)
        {
            string signString = string.Empty;
            try
            {
                // Both the BouncyCastle certificate and the exported private key come from xcert;
                // without a private key the method returns an empty string without logging.
                X509Certificate cert = ConvertToX509Certificate(xcert);
                AsymmetricKeyParameter key = GetRsaPrivateKey(xcert);

                if (key != null)
                {
                    //创建一个不可变的数据由字节数组支撑。
                    CmsProcessable content = new CmsProcessableByteArray(ConvertToBytes(data));

                    // 创建本地证书存储
                    IX509Store certs = MakeCertStore(cert);

                    //创建一个新的签名数据生成器
                    CmsSignedDataGenerator signGen = new CmsSignedDataGenerator();
                    // hashAlg is the digest algorithm identifier handed to AddSigner, and the
                    // signer certificate is also embedded so VerifyMsg can find it by SignerID.
                    signGen.AddSigner(key, cert, hashAlg);
                    signGen.AddCertificates(certs);

                    //encapsulate 是否在签名数据中包含原文
                    CmsSignedData signData = signGen.Generate(content, encapsulate);

                    // The CMS result is re-encoded as a ContentInfo and Base64; VerifyMsg(sigData)
                    // reads the encapsulated form and VerifyMsg(sigData, srcData) the detached
                    // one.
                    signString = Base64.ToBase64String(GetEncodedPKCS7(signData));
                }
            }
            catch (Exception ex)
            {
                logger.Error("SignMsgDetached Err:" + ex);
            }
            return signString;
        }

        //数字签名格式 签名方法 传入X509Certificate2
        //数字签名 编码后 返回编码后字符串
        public static string SignMsgPKCS7(string data, X509Certificate2 xcert, string hashAlg, bool encapsulate)
        {
            string signString = string.Empty;
            try
            {
                X509Certificate cert = ConvertToX509Certificate(xcert);
                X509Certificate[] chain = new X509Certificate[] { cert };

                PKCS7 pk7 = new PKCS7(null, chain, hashAlg, false);
                // hashAlg must be a name DigestUtilities accepts, and the same value is given to
                // PKCS7 and X509Certificate2Signature, so all three see one algorithm.
                byte[] msgDigest = DigestUtilities.CalculateDigest(hashAlg, ConvertToBytes(data));
                // The message digest is turned into authenticated-attribute bytes by PKCS7, and
                // those bytes, not the message itself, are what the certificate's key signs next.
                byte[] sattrs = pk7.getAuthenticatedAttributeBytes(msgDigest);

                IExternalSignature standardSig = new X509Certificate2Signature(xcert, hashAlg);
                byte[] sig = standardSig.Sign(sattrs);

                // The message is handed over as body only when encapsulate is set; otherwise null
                // is passed.
                byte[] body = encapsulate ? ConvertToBytes(data) : null;

                pk7.SetExternalDigest(sig, body, standardSig.GetEncryptionAlgorithm());
                // The same digest is passed again when encoding; the result is Base64 text, or an
                // empty string after a logged error.
                byte[] res = pk7.GetEncodedPKCS7(msgDigest);

                signString = Base64.ToBase64String(res);
            }
            catch (Exception ex)
            {
                logger.Error("SignMsgDetached Err:" + ex);
            }
            return signString;
        }

        //数字签名格式 验证数字签名
        public static bool VerifyMsg(string sigData, string srcData)
        {
            bool verified = false;
            try
            {
                // srcData is re-encoded as UTF-8 to supply the detached content, so it must match
                // the signed text byte for byte; a mismatch, bad Base64 or malformed CMS all give
                // false.
                verified = VerifySignatures(new CmsSignedData(new CmsProcessableByteArray(ConvertToBytes(srcData)), Base64.Decode(sigData)));
            }
            catch (Exception ex)
            {
                logger.Error("VerifyMsgDetached Err:" + ex);
            }
            return verified;
        }

        //数字签名格式 验证数字签名
        public static bool VerifyMsg(string sigData)
        {
            bool verified = false;
            try
            {
                // For signatures that carry their content; the embedded content is what each
                // signer is checked against.
                verified = VerifySignatures(new CmsSignedData(Base64.Decode(sigData)));
            }
            catch (Exception ex)
            {
                logger.Error("VerifyMsgEncapsulated Err:" + ex);
            }
            return verified;
        }

        #endregion "数字签名(GB/T 20518—2006)"

        #region "数字签名(File)"

        //签名文件
        public static byte[] SignFile(string srcFile, X509Certificate2 xcert, string hashAlg, bool encapsulate)
        {
            byte[] signData = null;
            try
            {
                X509Certificate cert = ConvertToX509Certificate(xcert);
                AsymmetricKeyParameter key = GetRsaPrivateKey(xcert);

                if (key != null)
                {
                    // 创建本地证书存储
                    IX509Store certs = MakeCertStore(cert);

                    //创建一个新的签名数据流生成器
                    CmsSignedDataStreamGenerator sigGen = new CmsSignedDataStreamGenerator();
                    sigGen.AddSigner(key, cert, hashAlg);
                    sigGen.AddCertificates(certs);

                    //用内存流,就是分配内存的方法
                    using (MemoryStream bOut = new MemoryStream())
                    {
                        // The stream generator digests everything written to sOut; closing it at
                        // the end of this using writes the signer information, so bOut is complete
                        // only after the block.
                        using (Stream sOut = sigGen.Open(bOut, encapsulate))
                        {
                            byte[] srcData = File.ReadAllBytes(srcFile);
                            sOut.Write(srcData, 0, srcData.Length);
                        }
                        // 是否包含原文--DER格式
                        if (encapsulate)
                        {
                            // Encapsulated output is returned exactly as the generator wrote it.
                            signData = bOut.ToArray();
                        }
                        else
                        {
                            // Detached output is parsed back into CmsSignedData and re-encoded by
                            // GetEncodedPKCS7 as a ContentInfo; with no private key, or after a
                            // logged error, the method returns null.
                            signData = GetEncodedPKCS7(new CmsSignedData(bOut.ToArray()));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("SignFile Err:" + ex);
            }
            return signData;
        }

        //数字签名格式 签名方法 传入X509Certificate2
        //数字签名 编码后 返回编码后字节
        public static byte[] SignFilePKCS7(string srcFile, X509Certificate2 xcert, string hashAlg, bool encapsulate)
        {
            try
            {
                X509Certificate cert = ConvertToX509Certificate(xcert);
                X509Certificate[] chain = new X509Certificate[] { cert };

                PKCS7 pk7 = new PKCS7(null, chain, hashAlg, false);
                byte[] srcData = File.ReadAllBytes(srcFile);

                IExternalSignature standardSig = new X509Certificate2Signature(xcert, hashAlg);
                // Unlike SignMsgPKCS7, the file bytes themselves are signed here instead of
                // authenticated attributes, and GetEncodedPKCS7 below receives no digest.
                byte[] sig = standardSig.Sign(srcData);

                byte[] body = encapsulate ? srcData : null;

                pk7.SetExternalDigest(sig, body, standardSig.GetEncryptionAlgorithm());
                return pk7.GetEncodedPKCS7();
            }
            catch (Exception ex)
            {
                logger.Error("SignFilePKCS7 Err:" + ex);
            }
            return null;
        }

        //数字签名格式 签名方法 传入X509Certificate2
        //数字签名 编码后 返回编码后字节
        public static byte[] SignFilePKCS7(byte[] srcFile, X509Certificate2 xcert, string hashAlg, bool encapsulate)
        {
            try
            {
                X509Certificate cert = ConvertToX509Certificate(xcert);
                X509Certificate[] chain = new X509Certificate[] { cert };

                PKCS7 pk7 = new PKCS7(null, chain, hashAlg, false);

                IExternalSignature standardSig = new X509Certificate2Signature(xcert, hashAlg);
                // Same steps as the file overload, with the caller's bytes signed directly;
                // failures are logged and yield null.
                byte[] sig = standardSig.Sign(srcFile);

                byte[] body = encapsulate ? srcFile : null;

                pk7.SetExternalDigest(sig, body, standardSig.GetEncryptionAlgorithm());
                return pk7.GetEncodedPKCS7();
            }
            catch (Exception ex)
            {
                logger.Error("SignFilePKCS7 Err:" + ex);
            }
            return null;
        }

        //数字签名 编码为ASN1结构 返回编码后字节
        public static byte[] EncodedPKCS7ForTKX(byte[] srcFile, string mobilesignhash)
        {
            // Passes the content and the hash text straight to FnUtil; nothing in this class
            // checks or decodes either value.
            return FnUtil.SetAnyThingToAsn1(srcFile, mobilesignhash);
        }

        //数字签名格式 验证数字签名
        public static bool VerifyFileDetached(byte[] sigData, string srcFile)
        {
            bool verified = false;
            try
            {
                // sigData holds Base64 text as bytes and is decoded here, while the detached
                // content is read from srcFile into a read-only memory stream.
                CmsSignedDataParser sp = new CmsSignedDataParser(new CmsTypedStream(new MemoryStream(File.ReadAllBytes(srcFile), false)), Base64.Decode(sigData));
                // The content must be read to its end before verifying, because the parser
                // computes the signers' digests while it is drained, and the check below relies on
                // them.
                sp.GetSignedContent().Drain();
                verified = VerifySignatures(sp);
            }
            catch (Exception ex)
            {
                logger.Error("VerifyFileDetached Err:" + ex);
            }
            return verified;
        }

        //数字签名格式 验证数字签名
        public static bool VerifyFileEncapsulated(byte[] sigData)
        {
            bool verified = false;
            try
            {
                // Unlike VerifyFileDetached, sigData here is raw CMS bytes, not Base64; draining
                // the embedded content next computes the digests the check compares.
                CmsSignedDataParser sp = new CmsSignedDataParser(sigData);
                sp.GetSignedContent().Drain();
                verified = VerifySignatures(sp);
            }
            catch (Exception ex)
            {
                logger.Error("VerifyFileEncapsulated Err:" + ex);
            }
            return verified;
        }

        #endregion "数字签名(File)"

        #region "Util"

        //字符串转字节。
        private static byte[] ConvertToBytes(string data)
        {
            return Encoding.UTF8.GetBytes(data);
        }

        //字节转字符串。
        private static string ConvertToString(byte[] data)
        {
            return Encoding.UTF8.GetString(data);
        }

        //将证书编码(BC) 转换成 (BC)X509证书类
        private static X509Certificate ConvertToX509Certificate(byte[] certBytes)
        {
            //创建一个X509证书分析器类，调用创建X509证书类
            X509CertificateParser parser = new X509CertificateParser();
            return parser.ReadCertificate(certBytes);
        }

        //将(X509)证书 转换成X509证书类
        private static X509Certificate ConvertToX509Certificate(X509Certificate2 cx)
        {
            // Goes through the DER encoding of the .NET certificate, so only the public
            // certificate is carried over, never its private key.
            return ConvertToX509Certificate(cx.RawData);
        }

        //将证书编码(BASE64) 转换成X509证书类
        public static X509Certificate ConvertToX509Certificate(string base64Cert)
        {
            // 将"#"和" "字符转换为"="和"+"
            base64Cert = base64Cert.Replace("#", "=").Replace(" ", "+");
            // Example: "ab c#" becomes "ab+c=" before decoding; any other invalid Base64 throws
            // FormatException, which is not caught here.
            return ConvertToX509Certificate(Convert.FromBase64String(base64Cert));
        }

        //X509转换成BC私钥结构
        private static AsymmetricKeyParameter GetRsaPrivateKey(X509Certificate2 cert)
        {
            // 证书没有私钥返回空。
            if (!cert.HasPrivateKey)
            {
                // Callers treat null as no key and return an empty string or false without
                // logging.
                return null;
            }

            using (RSA rcsp = cert.GetRSAPrivateKey())
            {
                //导出RSA密钥信息,包含私钥
                RSAParameters rp = rcsp.ExportParameters(true);
                // BigInteger(1, bytes) reads each big-endian array as a positive magnitude, so a
                // leading byte of 0x80 or above is not taken as a sign; the CRT form lets
                // BouncyCastle sign and decrypt with the full RSA private key.
                return new RsaPrivateCrtKeyParameters(new Org.BouncyCastle.Math.BigInteger(1, rp.Modulus),
                                                      new Org.BouncyCastle.Math.BigInteger(1, rp.Exponent),
                                                      new Org.BouncyCastle.Math.BigInteger(1, rp.D),
                                                      new Org.BouncyCastle.Math.BigInteger(1, rp.P),
                                                      new Org.BouncyCastle.Math.BigInteger(1, rp.Q),
                                                      new Org.BouncyCastle.Math.BigInteger(1, rp.DP),
                                                      new Org.BouncyCastle.Math.BigInteger(1, rp.DQ),
                                                      new Org.BouncyCastle.Math.BigInteger(1, rp.InverseQ));
            }
        }

        //创建证书存储
        //X509Certificate BC()
        internal static IX509Store MakeCertStore(params X509Certificate[] certs)
        {
            //ArrayList类可替代Array，该类的大小是动态的。
            IList col = new ArrayList();

            // params lets a single certificate be passed directly; an empty call yields an empty
            // store.
            foreach (X509Certificate cert in certs)
            {
                col.Add(cert);
            }

            // The "Certificate/Collection" store wraps the list so the CMS generators can embed
            // every certificate in it.
            return X509StoreFactory.Create(
                "Certificate/Collection",
                new X509CollectionStoreParameters(col));
        }

        //验证数字签名。数字签名摘要比较
        private static bool VerifySignatures(CmsSignedData s, byte[] contentDigest)
        {
            // Starts false, so signed data with no signers never verifies.
            bool res = false;

            // 获取签名中的证书存储
            IX509Store st = s.GetCertificates("Collection");

            // 迭代签名者
            foreach (SignerInformation signerInfo in s.GetSignerInfos().GetSigners())
            {
                // The signer's certificate is taken from those embedded in the signature, matched
                // by SignerID; the first match is used.
                IEnumerator certEnum = st.GetMatches(signerInfo.SignerID).GetEnumerator();

                certEnum.MoveNext();
                X509Certificate cert = (X509Certificate)certEnum.Current;

                //验证这个签名者的签名
                res = signerInfo.Verify(cert);

                //数字签名摘要相等比较
                if (res && contentDigest != null)
                {
                    // Only when a digest is supplied is the signer's content digest also compared
                    // byte for byte; both callers in this class pass null.
                    res = Arrays.AreEqual(contentDigest, signerInfo.GetContentDigest());
                }

                //任一签名者验证失败即失败
                if (!res)
                {
                    // Every signer must pass; the first failure stops the loop and is returned.
                    break;
                }
            }

            return res;
        }

        //验证数字签名
        private static bool VerifySignatures(CmsSignedData s)
        {
            return VerifySignatures(s, null);
        }

        //验证已分离的数字签名格式
        private static bool VerifySignatures(CmsSignedDataParser sp, byte[] contentDigest)
        {
            // Same rules as the CmsSignedData overload; the parser's content must already have
            // been drained so its signers carry computed digests.
            bool res = false;

            //获取签名中的证书存储
            IX509Store st = sp.GetCertificates("Collection");

            foreach (SignerInformation signerInfo in sp.GetSignerInfos().GetSigners())
            {
                IEnumerator certEnum = st.GetMatches(signerInfo.SignerID).GetEnumerator();

                certEnum.MoveNext();
                X509Certificate cert = (X509Certificate)certEnum.Current;

                //验证这个签名者的签名
                res = signerInfo.Verify(cert);

                //数字签名摘要相等比较
                if (res && contentDigest != null)
                {
                    res = Arrays.AreEqual(contentDigest, signerInfo.GetContentDigest());
                }

                //任一签名者验证失败即失败
                if (!res)
                {
                    break;
                }
            }

            return res;
        }

        //编码后验证已分离的数字签名格式
        private static bool VerifySignatures(CmsSignedDataParser sp)
        {
            return VerifySignatures(sp, null);
        }

        //获取编码后PKCS7数字签名(DER) 数字签名格式
        private static byte[] GetEncodedPKCS7(CmsSignedData s)
        {
            // Puts the content type and the content, explicitly tagged [0], into one sequence,
            // which is the CMS ContentInfo layout.
            Asn1EncodableVector v = new Asn1EncodableVector();

            v.Add(s.ContentInfo.ContentType);
            v.Add(new DerTaggedObject(0, s.ContentInfo.Content));

            MemoryStream bOut = new MemoryStream();
            Asn1OutputStream dOut = new Asn1OutputStream(bOut);

            dOut.WriteObject(new DerSequence(v));
            // Closing flushes the ASN.1 stream into bOut before ToArray reads it.
            dOut.Close();

            return bOut.ToArray();
        }

        /// <summary>
        /// Same ContentInfo encoding for enveloped data, used by the string enveloping methods.
        /// </summary>
        private static byte[] GetEncodedPKCS7(CmsEnvelopedData s)
        {
            Asn1EncodableVector v = new Asn1EncodableVector();

            v.Add(s.ContentInfo.ContentType);
            v.Add(new DerTaggedObject(0, s.ContentInfo.Content));

            MemoryStream bOut = new MemoryStream();
            Asn1OutputStream dOut = new Asn1OutputStream(bOut);

            dOut.WriteObject(new DerSequence(v));
            dOut.Close();

            return bOut.ToArray();
        }

        //获得密钥(私钥或公钥)
        internal static AsymmetricKeyParameter GetAsymmetricKey(string keyBase64, bool isPrivate)
        {
            // Strips CR, LF and spaces so line-wrapped Base64 decodes; PEM header lines are not
            // removed and would make decoding throw, so only the Base64 body may be passed.
            keyBase64 = keyBase64.Replace("\r", "").Replace("\n", "").Replace(" ", "");
            byte[] keyBuffer = Convert.FromBase64String(keyBase64);//解析Base64
            if (isPrivate)
            {
                // Private keys must be a DER PKCS#8 PrivateKeyInfo and public keys a DER
                // SubjectPublicKeyInfo, the structures these factories parse.
                return PrivateKeyFactory.CreateKey(keyBuffer);
            }
            else
            {
                return PublicKeyFactory.CreateKey(keyBuffer);
            }
        }

        #endregion "Util"
    }
}
