/*
 * Wraps digital-envelope encryption and decryption of strings, string arrays and files, and every
 * method returns an ERet result. The public methods differ mainly in where the key material comes
 * from: a Base64 certificate, a certificate looked up by DN through CertUtil, a PFX file with its
 * password, or a raw key string. Most of them build an X509Certificate2 and pass it to a private
 * overload. The DN-based decryption methods and the key-string methods call BCUtil directly
 * instead. The private overloads and the direct callers log and swallow exceptions, then judge
 * success only by whether BCUtil returned a non-empty value or true; the certificate-building
 * wrappers turn load failures into ReturnUtil.Exception.
 */
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1.Cms;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Pridevio.Utils;
/*********************************************
 * UTC平台对称非对称通用接口
 * 
 */
namespace Pridevio.Security
{
    /// <summary>
    /// Holds no fields, so each call depends only on its arguments and on the static helpers it
    /// calls.
    /// </summary>
    class Crypt
    {

        /// <summary>
        /// 对称非对称-信封数字信封封装
        /// </summary>
        /// <param name="data">待加密数据</param>
        /// <param name="encCert">加密证书</param>
        /// <param name="encAlg">加密算法1.2.840.113549.3.2、1.2.840.113549.3.4、1.2.840.113549.3.7</param> 
        /// <returns>[0]:成功，[1]:"字符串时返回的加密串，数组时返回密钥加密”[2],错误描述</returns>
        private ERet EnvelopMsg(string data,X509Certificate2 encCert,string encAlg = Consts.EncRC4)
        {
            // Stays empty unless BCUtil returns ciphertext, so a null certificate, a thrown
            // exception and an empty result all reach the same EncMsgFail return below.
            string encData = string.Empty;
            try
            {

                // A null certificate is only logged and nothing is thrown; the still-empty encData
                // then produces the failure result.
                if (encCert == null) { Globals.logger.Error(Errs.ErrMsg.CertEmpty); }
                else
                {
                    encData = BCUtil.EnvelopMsg(data, encCert, encAlg);
                }
            }
            catch (Exception ex)
            {
                Globals.logger.Error("EnvelopMsg:" + ex);
            }
            if (string.IsNullOrEmpty(encData))
            {
                // The caught exception's details go only to the log; callers see just the
                // EncMsgFail code.
                return ReturnUtil.Error(Errs.ErrCode.EncMsgFail);
            }
            else
            { return ReturnUtil.Success(encData); }

        }
        /// <summary>
        /// 对称非对称-信封数字信封封装
        /// </summary>
        /// <param name="data">待加密数据</param>
        /// <param name="encCert">加密证书</param>
        /// <param name="encAlg">加密算法1.2.840.113549.3.2、1.2.840.113549.3.4、1.2.840.113549.3.7</param> 
        /// <returns>[0]:成功，[1]:"字符串时返回的加密串，数组时返回密钥加密”[2],错误描述</returns>
        private ERet EnvelopMsg(string[] data, X509Certificate2 encCert, string encAlg = Consts.EncRC4)
        {
            // For the array form, a null or zero-length result from BCUtil counts as failure,
            // whether it was caused by a null certificate, an exception or BCUtil itself.
            string[] encdata = null;
            try
            {

                if (encCert == null) { Globals.logger.Error(Errs.ErrMsg.CertEmpty); }
                else
                { encdata = BCUtil.EnvelopMsg(data, encCert, encAlg); }
            }
            catch (Exception ex)
            {
                Globals.logger.Error("EnvelopMsg:" + ex);
            }
            if (encdata == null || encdata.Length == 0)
            {
                return ReturnUtil.Error(Errs.ErrCode.EncMsgFail);
            }
            else
            {
                // Result holds the string[] itself; EnvelopMsgMulti pairs its elements with the
                // input data by index.
                return ReturnUtil.Success(encdata);
            }

        }
        /// <summary>
        /// 信封加密字符串
        /// </summary>
        /// <param name="data">string ,待加密数据</param>
        /// <param name="certBase64">加密公钥证书</param>
        /// <param name="encAlg">加密算法</param>
        /// <returns>[0]:成功，[1]:"加密串，[2],错误描述</returns>
        public ERet EnvelopMsg(string data, string certBase64, string encAlg = "2.16.840.1.101.3.4.1.42")
        {
            try
            {
                // A FormatException from malformed Base64 or a CryptographicException from
                // unparsable certificate bytes lands in the catch below and is returned as an
                // Exception result rather than EncMsgFail.
                X509Certificate2 encCert = new X509Certificate2(Convert.FromBase64String(certBase64));
                // A value for encAlg is always passed on here, so the private overload's own
                // default, Consts.EncRC4, does not apply through this route.
                return EnvelopMsg(data, encCert, encAlg);
            }
            catch (Exception ex)
            {
                Globals.logger.Error("EnvelopMsg:" + ex);
                return ReturnUtil.Exception(ex);
            }

        }
        /// <summary>
        /// 信封加密字符串
        /// </summary>
        /// <param name="data">string[] ,待加密数据</param>
        /// <param name="certBase64">加密公钥证书</param>
        /// <param name="bSrcKey">false:一个公钥对应多个数据，生成对称密钥一次加密rec对应的密文</param>
        /// <returns>[0]:成功，[1]:"密文dic,key=原数据；value=密文，[2],错误描述</returns>
        public ERet EnvelopMsgMulti(string[] data, string certBase64, string encAlg = "2.16.840.1.101.3.4.1.42", bool bSrcKey = false)
        {
            try
            {
                X509Certificate2 encCert = new X509Certificate2(Convert.FromBase64String(certBase64));
                ERet tmpRet = EnvelopMsg(data, encCert, encAlg);
                // The array result is replaced only when bSrcKey is true and encryption succeeded;
                // otherwise the caller gets the raw string[] from EnvelopMsg, or its error result.
                if (bSrcKey && tmpRet.Code == Consts.Success)
                {
                    Dictionary<string, string> dicData = new Dictionary<string, string>();
                    string[] encArray = tmpRet.Result as string[];
                    for (int i = 0; i < encArray.Length; i++)
                    {
                        // Indexer assignment lets a later duplicate overwrite an earlier one: data
                        // {"a","b","a"} with ciphertexts {e1,e2,e3} gives {"a":e3,"b":e2}. A null
                        // element in data throws ArgumentNullException, which is reported through
                        // the catch.
                        dicData[data[i]] = encArray[i];
                    }
                    tmpRet.Result = dicData;
                }
                return tmpRet;
            }
            catch (Exception ex)
            {
                // The catch also covers the dictionary-building step, so a failure there turns an
                // otherwise successful encryption into an Exception result.
                Globals.logger.Error("EnvelopMsgMulti:" + ex);
                return ReturnUtil.Exception(ex);
            }

        }
        /// <summary>
        /// 对称非对称-信封数字信封封装
        /// </summary>
        /// <param name="data">待加密数据</param>
        /// <param name="publicKey">1024位公钥</param>
        /// <param name="encAlg">加密算法1.2.840.113549.3.2、1.2.840.113549.3.4、1.2.840.113549.3.7</param>
        /// <returns>[0]:成功，[1]:"非对称加密结果”[2],错误描述</returns>
        public ERet EnvelopMsgAsym(string data, string publicKey, string encAlg = "2.16.840.1.101.3.4.1.42")
        {
            string encData = string.Empty;
            try
            {

                // Unlike the certificate paths, this check rejects both null and empty key strings
                // before BCUtil is called. Either case logs AsymEmpty and returns EncMsgFail.
                if (string.IsNullOrEmpty(publicKey)) { Globals.logger.Error(Errs.ErrMsg.AsymEmpty); }
                else
                {
                    encData = BCUtil.EnvelopMsgAsym(data, publicKey, encAlg);
                }
            }
            catch (Exception ex)
            {
                Globals.logger.Error("EnvelopMsgAsym:" + ex);
            }
            if (string.IsNullOrEmpty(encData))
            {
                return ReturnUtil.Error(Errs.ErrCode.EncMsgFail);
            }
            else
            {
                return ReturnUtil.Success(encData);
            }
        }
        /// <summary>
        /// 信封加密字符串
        /// </summary>
        /// <param name="data">待加密数据</param>
        /// <param name="certDn">加密证书</param>
        /// <param name="encAlg">加密算法</param>
        /// <returns>[0]:成功，[1]:"加密串，[2],错误描述</returns>
        public ERet EnvelopMsgUkey(string data, string certDn, string encAlg = "2.16.840.1.101.3.4.1.42")
        {
            try
            {
                //证书内容，用于加密用
                X509Certificate2 encCert = CertUtil.GetAvailableSingleCert((int)EnumCertUsage.Encryption, certDn);
                // If the DN lookup returns null, the private overload logs CertEmpty and returns
                // EncMsgFail. An exception thrown by the lookup instead comes back as an Exception
                // result.
                return EnvelopMsg(data, encCert, encAlg);
            }
            catch (Exception ex)
            {
                Globals.logger.Error("EnvelopMsgByKey:" + ex);
                return ReturnUtil.Exception(ex);
            }

        }
        /// <summary>
        /// 信封加密字符串
        /// </summary>
        /// <param name="data">待加密数据</param>
        /// <param name="pfxfile">加密证书</param>
        /// <param name="pfxpwd">证书密码</param>
        public ERet EnvelopMsgPfx(string data, string pfxfile, string pfxpwd, string encAlg = "2.16.840.1.101.3.4.1.42")
        {
            try
            {
                //证书内容，用于加密用
                X509Certificate2 encCert = new X509Certificate2(pfxfile, pfxpwd);
                // The PFX is loaded with the default key-storage flags, while the PFX decryption
                // methods ask for Exportable. A missing file or a wrong password throws from the
                // constructor and is returned through the catch.
                return EnvelopMsg(data, encCert, encAlg);
            }
            catch (Exception ex)
            {
                Globals.logger.Error("EnvelopMsgByPfx:" + ex);
                return ReturnUtil.Exception(ex);
            }

        }
        /// <summary>
        /// 信封解密字符串
        /// </summary>
        /// <param name="encData">加密串</param>
        /// <param name="encCert">解密证书，要求证书含私钥</param>
        /// <returns>[0]:成功，[1]:"解密字符串，[2]:错误描述</returns>
        private ERet DecryptMsg(string encData, X509Certificate2 encCert)
        {
            // Mirrors the private EnvelopMsg and passes the whole certificate, which must carry a
            // private key, to BCUtil. A message that decrypts to an empty string is therefore also
            // reported as DecMsgFail.
            string data = string.Empty;
            try
            {
                if (encCert == null) { Globals.logger.Error(Errs.ErrMsg.CertEmpty); }
                else
                {
                    data = BCUtil.DecryptMsg(encData, encCert);
                }
            }
            catch (Exception ex)
            {
                Globals.logger.Error("EnvelopMsg:" + ex);
            }

            if (string.IsNullOrEmpty(data))
            {
                return ReturnUtil.Error(Errs.ErrCode.DecMsgFail);
            }
            else
            {
                return ReturnUtil.Success(data);
            }

        }

        /// <summary>
        /// 信封解密字符串
        /// </summary>
        /// <param name="encData">加密串</param>
        /// <param name="certDn">解密证书，要求证书含私钥</param>
        /// <returns>[0]:成功，[1]:"解密字符串，[2]:错误描述</returns>
        public ERet DecryptMsgUkey(string encData, string certDn)
        {
            // This method does not go through the private DecryptMsg, and exceptions from the DN
            // lookup are caught in the same block. Every failure here, lookup included, yields
            // DecMsgFail rather than an Exception result.
            string data = string.Empty;
            try
            {
                //证书内容，用于解密用
                X509Certificate2 encCert = CertUtil.GetAvailableSingleCert((int)EnumCertUsage.Encryption, certDn);
                if (encCert == null) { Globals.logger.Error(Errs.ErrMsg.CertEmpty); }
                else
                {
                    // Only the certificate's PrivateKey is handed to BCUtil here, unlike the PFX
                    // path, which passes the whole certificate.
                    data = BCUtil.DecryptMsg(encData, encCert.PrivateKey);
                }
            }
            catch (Exception ex)
            {
                Globals.logger.Error("DecryptMsgByKey:" + ex);
            }
            if (string.IsNullOrEmpty(data))
            {
                return ReturnUtil.Error(Errs.ErrCode.DecMsgFail);
            }
            else
            {
                return ReturnUtil.Success(data);
            }


        }
        /// <summary>
        /// 通过pfx信封解密数据
        /// </summary>
        /// <param name="encData">加密串</param>
        /// <param name="pfxfile">本地证书绝对路径</param>
        /// <param name="pfxpwd">本地证书密码</param>
        /// <returns>[0]:成功，[1]:"解密字符串，[2]:错误描述</returns>
        public ERet DecryptMsgPfx(string encData, string pfxfile, string pfxpwd)
        {
            try
            {
                //证书内容，用于解密用
                X509Certificate2 encCert = new X509Certificate2(pfxfile, pfxpwd, X509KeyStorageFlags.Exportable);

                // The certificate was loaded with X509KeyStorageFlags.Exportable, so its private
                // key is marked exportable before DecryptMsg uses it.
                return DecryptMsg(encData, encCert);
            }
            catch (Exception ex)
            {
                Globals.logger.Error("DecryptMsgByPfx:" + ex);
                return ReturnUtil.Exception(ex);
            }
        }
        /// <summary>
        /// 非对称信封解密字符串
        /// </summary>
        /// <param name="encData">加密串</param>
        /// <param name="privateKey">密钥</param>
        /// <returns>[0]:成功，[1]:"解密字符串，[2]:错误描述</returns>
        public ERet DecryptMsgAsym(string encData, string privateKey)
        {
            string data = string.Empty;
            try
            {
                // Only a null key is rejected up front. An empty string is passed on to BCUtil,
                // and its exception or empty result then yields DecMsgFail.
                if (privateKey == null) { Globals.logger.Error(Errs.ErrMsg.AsymEmpty); }
                else
                {
                    data = BCUtil.DecryptMsgAsym(encData, privateKey);
                }
            }
            catch (Exception ex)
            {
                Globals.logger.Error("EnvelopMsg:" + ex);
            }

            if (string.IsNullOrEmpty(data))
            {
                return ReturnUtil.Error(Errs.ErrCode.DecMsgFail);
            }
            else
            {
                return ReturnUtil.Success(data);
            }

        }

        /************文件**********/
        /// <summary>
        /// 信封加密文件
        /// </summary>
        /// <param name="srcFile">待加密数据</param>
        /// <param name="encFile">加密后数据</param>
        /// <param name="encCert">加密证书</param>
        /// <param name="encAlg">加密算法1.2.840.113549.3.2、1.2.840.113549.3.4、1.2.840.113549.3.7</param>
        /// <returns>[0]:成功，[1]:"，[2],错误描述</returns>
        private ERet EnvelopFile(string srcFile, string encFile, X509Certificate2 encCert, string encAlg = Consts.EncRC4)
        {

            // BCUtil reports file encryption as a bool, and a null certificate or an exception
            // leaves ret false as well. On success Result is the output path encFile, not the file
            // contents.
            bool ret = false;
            try
            {

                if (encCert == null) { Globals.logger.Error(Errs.ErrMsg.CertEmpty); }
                else
                {
                    ret = BCUtil.EnvelopFile(srcFile, encFile, encCert, encAlg);
                }
            }
            catch (Exception ex)
            {
                Globals.logger.Error("EnvelopFile:" + ex);
            }
            if (!ret)
            {
                return ReturnUtil.Error(Errs.ErrCode.EncFileFail);
            }
            else
            {
                return ReturnUtil.Success(encFile);
            }

        }
        /// <summary>
        /// 信封加密文件
        /// </summary>
        /// <param name="srcFile">待加密数据</param>
        /// <param name="encFile">加密后数据</param>
        /// <param name="certBase64">加密证书</param>
        /// <param name="encAlg">加密算法</param>
        /// <returns>[0]:"成功，[1]:,[2],错误描述</returns>
        public ERet EnvelopFile(string srcFile, string encFile, string certBase64, string encAlg = "2.16.840.1.101.3.4.1.42")
        {

            try
            {
                X509Certificate2 encCert = new X509Certificate2(Convert.FromBase64String(certBase64));
                // Base64 or certificate parse failures are caught below as an Exception result;
                // only the encryption step itself can yield EncFileFail.
                return EnvelopFile(srcFile, encFile, encCert, encAlg);
            }
            catch (Exception ex)
            {
                Globals.logger.Error("EnvelopFile:" + ex);
                return ReturnUtil.Exception(ex);
            }
        }
        /// <summary>
        /// 信封加密文件
        /// </summary>
        /// <param name="srcFile">待加密数据</param>
        /// <param name="encFile">加密后数据</param>
        /// <param name="certDn">加密证书</param>
        /// <param name="encAlg">加密算法1.2.840.113549.3.2、1.2.840.113549.3.4、1.2.840.113549.3.7</param>
        /// <returns>[0]:"成功，[1]:"，[2],错误描述</returns>
        public ERet EnvelopFileUkey(string srcFile, string encFile, string certDn, string encAlg = "2.16.840.1.101.3.4.1.42")
        {
            try
            {
                //证书内容，用于加密用
                X509Certificate2 encCert = CertUtil.GetAvailableSingleCert((int)EnumCertUsage.Encryption, certDn);
                // A null certificate from the DN lookup becomes EncFileFail inside the private
                // overload, while a throwing lookup becomes an Exception result.
                return EnvelopFile(srcFile, encFile, encCert, encAlg);
            }
            catch (Exception ex)
            {
                Globals.logger.Error("EnvelopFileByKey:" + ex);
                return ReturnUtil.Exception(ex);
            }
        }
        /// <summary>
        /// Loads the encryption certificate from a PFX file with its password and default storage
        /// flags, then encrypts srcFile into encFile through the certificate overload. Constructor
        /// failures are returned as an Exception result.
        /// </summary>
        public ERet EnvelopFilePfx(string srcFile, string encFile, string pfxfile, string pfxpwd, string encAlg = "2.16.840.1.101.3.4.1.42")
        {
            try
            {
                //证书内容，用于加密用
                X509Certificate2 encCert = new X509Certificate2(pfxfile, pfxpwd);
                return EnvelopFile(srcFile, encFile, encCert, encAlg);
            }
            catch (Exception ex)
            {
                Globals.logger.Error("EnvelopMsgByPfx:" + ex);
                return ReturnUtil.Exception(ex);
            }
        }

        /// <summary>
        /// 信封加密文件
        /// </summary>
        /// <param name="srcFile">待加密数据</param>
        /// <param name="encFile">加密后数据</param>
        /// <param name="publicKey">1024位公钥</param>
        /// <param name="encAlg">加密算法1.2.840.113549.3.2、1.2.840.113549.3.4、1.2.840.113549.3.7</param>
        /// <returns>[0]:成功，[1]:非对称加密结果，[2],错误描述</returns>
        public ERet EnvelopFileAsym(string srcFile, string encFile, string publicKey, string encAlg = "2.16.840.1.101.3.4.1.42")
        {
            bool tmpRet = false;
            try
            {

                // Only null is checked here, whereas EnvelopMsgAsym also rejects an empty key
                // string.
                if (publicKey == null) { Globals.logger.Error(Errs.ErrMsg.AsymEmpty); }
                else
                {
                    tmpRet = BCUtil.EnvelopFileAsym(srcFile, encFile, publicKey, encAlg);
                }
            }
            catch (Exception ex)
            {
                Globals.logger.Error("EnvelopFileAsym:" + ex);
            }
            if (!tmpRet)
            {
                return ReturnUtil.Error(Errs.ErrCode.EncFileFail);
            }
            else
            {
                // Result on success is the encFile path, matching the certificate-based file
                // encryption.
                return ReturnUtil.Success(encFile);
            }
        }
        /// <summary>
        /// 信封解密文件
        /// </summary>
        /// <param name="encFile">加密文件</param>
        /// <param name="decFile">解密后文件</param> 
        /// <param name="encCert">解密证书(要求证书含私钥)</param>
        /// <returns>[0]:成功，[1]:"64base,码，[2],错误描述</returns>
        private ERet DecryptFile(string encFile, string decFile, X509Certificate2 encCert)
        {
            // File decryption failure uses DecMsgFail, the same code as message decryption.
            // Success returns the decFile path as Result.
            bool ret = false;
            try
            {

                if (encCert == null) { Globals.logger.Error(Errs.ErrMsg.CertEmpty); }
                else
                {
                    ret = BCUtil.DecryptFile(encFile, decFile, encCert);
                }
            }
            catch (Exception ex)
            {
                Globals.logger.Error("EnvelopMsg:" + ex);
            }
            if (!ret)
            {
                return ReturnUtil.Error(Errs.ErrCode.DecMsgFail);
            }
            else
            { return ReturnUtil.Success(decFile); }

        }
        /// <summary>
        /// 信封解密文件
        /// </summary>
        /// <param name="encFile">加密文件</param>
        /// <param name="decFile">解密后文件</param>
        /// <param name="certDn">解密证书(要求证书含私钥)</param>
        /// <returns>[0]:成功，[1]:"64base,码，[2],错误描述</returns>
        public ERet DecryptFileUkey(string encFile, string decFile, string certDn)
        {
            bool ret = false;
            try
            {
                //证书内容，用于解密用
                X509Certificate2 encCert = CertUtil.GetAvailableSingleCert((int)EnumCertUsage.Encryption, certDn);
                if (encCert == null) { Globals.logger.Error(Errs.ErrMsg.CertEmpty); }
                else
                {
                    // Only the private key is passed, and any exception, including one from the
                    // certificate lookup, is swallowed and becomes DecMsgFail.
                    ret = BCUtil.DecryptFile(encFile, decFile, encCert.PrivateKey);
                }
            }
            catch (Exception ex)
            {
                Globals.logger.Error("DecryptFileByKey:" + ex);
            }
            if (!ret)
            {
                return ReturnUtil.Error(Errs.ErrCode.DecMsgFail);
            }
            else
            {
                return ReturnUtil.Success(decFile);
            }
        }

        /// <summary>
        /// Takes the encrypted content as an in-memory byte array instead of a file path and writes
        /// the plaintext to decFile. Its handling of the certificate lookup and of failures is the
        /// same as the path-based DecryptFileUkey.
        /// </summary>
        public  ERet DecryptFileUkey(byte[] encFilebys, string decFile, string certDn)
        {
            bool ret = false;
            try
            {
                //证书内容，用于解密用
                  X509Certificate2 encCert =  CertUtil.GetAvailableSingleCert((int)EnumCertUsage.Encryption, certDn);
                if (encCert == null) { Globals.logger.Error(Errs.ErrMsg.CertEmpty); }
                else
                {
                    ret = BCUtil.DecryptFile(encFilebys, decFile, encCert.PrivateKey);
                }
            }
            catch (Exception ex)
            {
                Globals.logger.Error("DecryptFileByKey:" + ex);
            }
            if (!ret)
            {
                return ReturnUtil.Error(Errs.ErrCode.DecMsgFail);
            }
            else
            {
                return ReturnUtil.Success(decFile);
            }
        }

        /// <summary>
        /// Loads the PFX with Exportable flags, as DecryptMsgPfx does, and delegates to the private
        /// DecryptFile. Load failures return an Exception result, while decryption failures return
        /// DecMsgFail.
        /// </summary>
        public ERet DecryptFilePfx(string encFile, string decFile, string pfxfile, string pfxpwd)
        {
            try
            {
                //证书内容，用于解密用
                X509Certificate2 encCert = new X509Certificate2(pfxfile, pfxpwd, X509KeyStorageFlags.Exportable);
                return DecryptFile(encFile, decFile, encCert);
            }
            catch (Exception ex)
            {
                Globals.logger.Error("DecryptFileByPfx:" + ex);
                return ReturnUtil.Exception(ex);
            }
        }
        /// <summary>
        /// 信封解密文件
        /// </summary>
        /// <param name="encFile">加密文件</param>
        /// <param name="decFile">解密后文件</param>
        /// <param name="privateKey">私钥</param>
        /// <returns>[0]:成功，[1]:"64base,码，[2],错误描述</returns>
        public ERet DecryptFileAsym(string encFile, string decFile, string privateKey)
        {
            bool ret = false;
            try
            {

                // This is a null-only check, as in DecryptMsgAsym, so an empty key reaches BCUtil
                // and its failure is reported as DecMsgFail.
                if (privateKey == null) { Globals.logger.Error(Errs.ErrMsg.AsymEmpty); }
                else
                {
                    ret = BCUtil.DecryptFileAsym(encFile, decFile, privateKey);

                }
            }
            catch (Exception ex)
            {
                Globals.logger.Error("DecryptFileAsym:" + ex);
            }
            if (!ret)
            {
                return ReturnUtil.Error(Errs.ErrCode.DecMsgFail);
            }
            else
            {
                // Result on success is the decFile path, not the decrypted bytes.
                return ReturnUtil.Success(decFile);
            }

        }
    }
}
