/*
 * Exposes each signing, verification and enveloping operation as a string-returning call. Every
 * public method hands a lambda to Run, which calls Sig or Crypt, turns a thrown exception into an
 * ERet through ReturnUtil.Exception, stores any non-success ERet in lastError for GetLastError,
 * and serializes the ERet with JsonUtil. VerifyFilesDetached, SignEnvelopMsg and the hash-message
 * pair are each built from the single operations. The key-based decryptions first look up the
 * envelope's recipient in the current user's store through RecipientDn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Cms;
using Pridevio.Security;
using Pridevio.Utils;

namespace EvteNo
{
    /// <summary>
    /// PRIDEVIO_InterFace 每次调用所用的服务：调用 Sig、Crypt，返回 ERet 的 JSON
    /// dn 为证书主题或其一部分，certInfo 为 Base64 证书
    /// </summary>
    class EvteNo
    {
        public const String SHA1 = Consts.SigSHA1;

        //最近一次失败的结果
        private static ERet lastError;

        /// <summary>
        /// The job runs inside the try, so errors raised while it builds its inputs (a null list in
        /// ToArray, bad Base64, an unreadable file) come back as error JSON instead of exceptions.
        /// job must not return null, since the Code check after the try would then throw.
        /// </summary>
        private static String Run(Func<ERet> job)
        {
            ERet ret;
            try
            {
                ret = job();
            }
            catch (Exception ex)
            {
                ret = ReturnUtil.Exception(ex);
            }
            // Successes leave lastError untouched, so GetLastError reports the latest failure even
            // after later calls succeed.
            if (ret.Code != Consts.Success)
            {
                lastError = ret;
            }
            return JsonUtil.Serialize(ret);
        }

        public String GetLastError()
        {
            // Read once into a local so the null test and the serialization see the same ERet even
            // if another call replaces lastError in between.
            ERet ret = lastError;
            return ret == null ? ReturnUtil.ErrorJson(Errs.ErrCode.RunErr) : JsonUtil.Serialize(ret);
        }

        public String SignMsgDetached(String data, String dn, String hashAlg)
        {
            return Run(() => new Sig().SignMsgDetached(data, dn, hashAlg));
        }

        public String SignMsg(String data, String dn, String hashAlg)
        {
            return Run(() => new Sig().SignMsgEncapsulated(data, dn, hashAlg));
        }

        public String SignMsgsDetached(List<String> datas, String dn, String hashAlg)
        {
            // SignMsgsDetached and SignMsgs differ only in the fourth argument to SignMsgMulti,
            // false here and true in SignMsgs.
            return Run(() => new Sig().SignMsgMulti(datas.ToArray(), dn, hashAlg, false, true));
        }

        public String SignMsgs(List<String> datas, String dn, String hashAlg)
        {
            return Run(() => new Sig().SignMsgMulti(datas.ToArray(), dn, hashAlg, true, true));
        }

        public String SignFileDetachedToMsg(String srcFile, String dn, String hashAlg)
        {
            return Run(() => new Sig().SignFileDetached(srcFile, null, dn, hashAlg));
        }

        public String SignFile(String srcFile, String outFile, String dn, String hashAlg)
        {
            return Run(() => new Sig().SignFileEncapsulated(srcFile, outFile, dn, hashAlg));
        }

        public String VerifyMsgDetached(String signVal, String data)
        {
            return Run(() => new Sig().VerifyMsgDetached(signVal, data));
        }

        public String VerifyMsg(String signVal)
        {
            return Run(() => new Sig().VerifyMsgEncapsulated(signVal));
        }

        public String VerifyFileDetached(String signVal, String srcFile)
        {
            return Run(() => new Sig().VerifyFileDetached(signVal, srcFile));
        }

        public String VerifyFilesDetached(String signValFile, List<String> srcFiles)
        {
            return Run(() =>
            {
                // Starts as VfySigFileFail so that an empty srcFiles list reports that failure
                // instead of success.
                ERet ret = ReturnUtil.Error(Errs.ErrCode.VfySigFileFail);
                foreach (String file in srcFiles)
                {
                    // Every file is checked against the same signature file. The loop stops at the
                    // first non-success and returns it: for files a, b, c where b fails, c is
                    // never checked. If all pass, the last file's result is returned.
                    ret = new Sig().VerifyFileDetached(signValFile, file);
                    if (ret.Code != Consts.Success)
                    {
                        break;
                    }
                }
                return ret;
            });
        }

        /// <summary>
        /// hashDatas 为各文件 FnUtil.GetFileHash 值以 "," 连接的文本
        /// </summary>
        public String SignHashMsgDetached(String hashDatas, String dn, String hashAlg)
        {
            // Same call as SignMsgDetached: the hash text is signed as ordinary message data, and
            // VerifyHashMsgDetached must rebuild exactly the same text.
            return Run(() => new Sig().SignMsgDetached(hashDatas, dn, hashAlg));
        }

        /// <summary>
        /// srcFiles 为以 "," 连接的文件路径
        /// </summary>
        public String VerifyHashMsgDetached(String signVal, String srcFiles)
        {
            return Run(() =>
            {
                // Empty entries are dropped, so "a.txt,,b.txt" gives two paths. Their hashes are
                // joined with "," in the given order, so the paths must come in the order the
                // hashes were signed.
                String[] files = srcFiles.Split(new String[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                return new Sig().VerifyMsgDetached(signVal, String.Join(",", files.Select(FnUtil.GetFileHash)));
            });
        }

        public String EnvelopMsg(String data, String certInfo, String encAlg)
        {
            return Run(() => new Crypt().EnvelopMsg(data, certInfo, encAlg));
        }

        public String EnvelopMsgs(List<String> datas, String certInfo, String encAlg)
        {
            return Run(() => new Crypt().EnvelopMsgMulti(datas.ToArray(), certInfo, encAlg, true));
        }

        public String EnvelopFile(String srcFile, String outFile, String certInfo, String encAlg)
        {
            return Run(() => new Crypt().EnvelopFile(srcFile, outFile, certInfo, encAlg));
        }

        /// <summary>
        /// certInfo 为 SM2 加密证书
        /// </summary>
        public String EncSignFile(String srcFile, String certInfo, String encAlg, String outFile, String dn, String hashAlg)
        {
            return Run(() => new Sig().Sig_Enc_SigFileAttach(srcFile, outFile, dn, certInfo, hashAlg, encAlg));
        }

        public String SignEnvelopMsg(List<String> datas, String dn, String certInfo, String hashAlg, String encAlg)
        {
            return Run(() =>
            {
                // Results are keyed by the plaintext, so a message listed twice yields one entry,
                // holding the envelope made for its last occurrence.
                Dictionary<String, String> envelopes = new Dictionary<String, String>();
                foreach (String data in datas)
                {
                    ERet sig = new Sig().SignMsgEncapsulated(data, dn, hashAlg);
                    if (sig.Code != Consts.Success)
                    {
                        // The first failing signature or envelope is returned as is, and envelopes
                        // already made are discarded.
                        return sig;
                    }
                    // The encapsulated signature, not the plaintext, is what gets enveloped for
                    // certInfo.
                    ERet env = new Crypt().EnvelopMsg((String)sig.Result, certInfo, encAlg);
                    if (env.Code != Consts.Success)
                    {
                        return env;
                    }
                    envelopes[data] = (String)env.Result;
                }
                // An empty datas list gives a success with an empty dictionary.
                return ReturnUtil.Success(envelopes);
            });
        }

        public String EnvelopMsgByKey(String data, String dn, String encAlg)
        {
            return Run(() => new Crypt().EnvelopMsgUkey(data, dn, encAlg));
        }

        public String EnvelopFileByKey(String srcFile, String dn, String outFile)
        {
            return Run(() => new Crypt().EnvelopFileUkey(srcFile, outFile, dn));
        }

        public String DecEnvelopedMsg(String strSymKeyEnvelope)
        {
            // The Base64 envelope is parsed here only to find the recipient's subject; the same
            // string is then passed whole to DecryptMsgUkey.
            return Run(() => new Crypt().DecryptMsgUkey(strSymKeyEnvelope,
                RecipientDn(new CmsEnvelopedData(Convert.FromBase64String(strSymKeyEnvelope)))));
        }

        /// <summary>
        /// 密钥在 encFile 的信封内，strSymKeyEnvelope 只检查是否提供
        /// </summary>
        public String DecEnvelopedFile(String encFile, String decFile, String strSymKeyEnvelope)
        {
            // Reads the whole encrypted file into memory to parse its envelope for the recipient;
            // DecryptFileUkey then gets the paths and that subject.
            return Run(() => new Crypt().DecryptFileUkey(encFile, decFile,
                RecipientDn(new CmsEnvelopedData(System.IO.File.ReadAllBytes(encFile)))));
        }

        /// <summary>
        /// 信封接收者序列号对应的存储证书主题，Key 的 CSP 以此找到解密证书；没有时为 ""
        /// </summary>
        private static String RecipientDn(CmsEnvelopedData envelope)
        {
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                // Recipients are tried in envelope order, and for each one all store certificates
                // are checked; the first serial-number match wins.
                foreach (RecipientInformation recipient in envelope.GetRecipientInfos().GetRecipients())
                {
                    foreach (X509Certificate2 cert in store.Certificates)
                    {
                        // X509Certificate2.SerialNumber is a big-endian hex string, parsed here as
                        // a positive number so it can be compared with the BouncyCastle serial;
                        // for example "0A1F" becomes 2591.
                        if (new Org.BouncyCastle.Math.BigInteger(cert.SerialNumber, 16).Equals(recipient.RecipientID.SerialNumber))
                        {
                            return cert.Subject;
                        }
                    }
                }
            }
            return "";
        }
    }
}
