/*
 * Signs and verifies messages and files, delegating cryptography to BCUtil and signer lookup to
 * Utils.CertUtil. Each public method returns an ERet from ReturnUtil: success with a signature,
 * output path, collection, FileType or VALID, or an error with an Errs.ErrCode. The signer is an
 * X509Certificate2 passed in, a certificate found by DN with the DigitalSignature usage, or a PFX
 * opened with a password, and PFX overloads only load it and forward. Core methods log exceptions
 * through Globals.logger and treat an empty result as failure; file signatures pass through
 * SetFileSigRes, which writes a file or returns Base64.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Pridevio.Security
{
    public class Sig
    {
        /// <summary>
        /// A null certificate and any thrown exception are only logged and leave sigRes empty, so
        /// both end as SigMsgFail, the same result as BCUtil returning null or an empty string.
        /// </summary>
        public ERet SignMsgPkcs1(string srcData, X509Certificate2 sigCert, string sigAlg = Consts.SigSHA1)
        {
            string sigRes = string.Empty;
            try
            {
                if (sigCert == null)
                {
                    Globals.logger.Error(Errs.ErrMsg.CertEmpty);
                }
                else
                {
                    sigRes = BCUtil.SignMsgPKCS1(srcData, sigCert, sigAlg);
                }
            }
            catch (Exception ex)
            {
                Globals.logger.Error("EnvelopMsg:" + ex);
            }
            if (string.IsNullOrEmpty(sigRes))
            {
                return ReturnUtil.Error(Errs.ErrCode.SigMsgFail);
            }
            else
            {
                return ReturnUtil.Success(sigRes);
            }
        }

        /// <summary>
        /// Same flow as SignMsgPkcs1 but via BCUtil.SignMsg with false as the last argument; the
        /// certificate overload of SignMsgEncapsulated passes true, and that flag is the only
        /// difference between the two calls.
        /// </summary>
        public ERet SignMsgDetached(string srcData, X509Certificate2 sigCert, string sigAlg = Consts.SigSHA1)
        {
            string sigRes = string.Empty;
            try
            {
                if (sigCert == null)
                {
                    Globals.logger.Error(Errs.ErrMsg.CertEmpty);
                }
                else
                {
                    sigRes = BCUtil.SignMsg(srcData, sigCert, sigAlg, false);
                }
            }
            catch (Exception ex)
            {
                Globals.logger.Error("EnvelopMsg:" + ex);
            }

            if (string.IsNullOrEmpty(sigRes))
            {
                return ReturnUtil.Error(Errs.ErrCode.SigMsgFail);
            }
            else
            {
                return ReturnUtil.Success(sigRes);
            }
        }

        /// <summary>
        /// 消息分离式签名
        /// SignMsgDetached()已有此方法，给公共库提供一个重载方法，传入certdn
        /// </summary>
        public ERet SignMsgDetached(string srcData, string certDn, string sigAlg = Consts.SigSHA1)
        {
            // Looks the signer up by DN, restricted to DigitalSignature usage, and signs with
            // BCUtil.SignMsgPKCS7, not the BCUtil.SignMsg used by the certificate overload; a null
            // lookup is logged and ends as SigMsgFail.
            string sigRes = string.Empty;
            try
            {
                var cert = Utils.CertUtil.GetAvailableSingleCert((int)X509KeyUsageFlags.DigitalSignature, certDn);
                if (cert == null)
                {
                    Globals.logger.Error(Errs.ErrMsg.CertEmpty);
                }
                else
                {
                    sigRes = BCUtil.SignMsgPKCS7(srcData, cert, sigAlg, false);
                }
            }
            catch (Exception ex)
            {
                Globals.logger.Error("SignMsgDetached:" + ex);
            }

            if (string.IsNullOrEmpty(sigRes))
            {
                return ReturnUtil.Error(Errs.ErrCode.SigMsgFail);
            }
            else
            {
                return ReturnUtil.Success(sigRes);
            }
        }

        /// <summary>
        /// Differs from SignMsgPkcs1 only in letter case and parameters. The Base64 PFX is decoded
        /// and opened with pwd as exportable before forwarding; bad Base64, a wrong password or a
        /// damaged PFX throw here and come back through ReturnUtil.Exception instead of SigMsgFail.
        /// </summary>
        public ERet SignMsgPKCS1(string srcData, string pfxbase64, string pwd, string sigAlg = Consts.SigSHA1)
        {
            try
            {
                var pfxder = Convert.FromBase64String(pfxbase64);
                X509Certificate2 sigCert = new X509Certificate2(pfxder, pwd, X509KeyStorageFlags.Exportable);
                return this.SignMsgPkcs1(srcData, sigCert, sigAlg);
            }
            catch (Exception ex)
            {
                Globals.logger.Error("SignMsgPKCS1:" + ex);
                return ReturnUtil.Exception(ex);
            }
        }

        /// <summary>
        /// Forwards to the certificate overload of SignMsgDetached, so the signature comes from
        /// BCUtil.SignMsg, not SignMsgPKCS7; PFX load failures return ReturnUtil.Exception.
        /// </summary>
        public ERet SignMsgDetachedPfx(string srcData, string pfxFile, string pfxPwd, string sigAlg = Consts.SigSHA1)
        {
            try
            {
                X509Certificate2 sigCert = new X509Certificate2(pfxFile, pfxPwd, X509KeyStorageFlags.Exportable);
                return this.SignMsgDetached(srcData, sigCert, sigAlg);
            }
            catch (Exception ex)
            {
                Globals.logger.Error("SignMsgDetached:" + ex);
                return ReturnUtil.Exception(ex);
            }
        }

        /// <summary>
        /// Takes the signature first, then the source. ret starts false, so an empty sigData, a
        /// false verification and an exception all give VfySigMsgFail; only a true result returns
        /// the text VALID.
        /// </summary>
        public ERet VerifyMsgDetached(string sigData, string srcData)
        {
            bool ret = false;
            try
            {
                if (!string.IsNullOrEmpty(sigData))
                {
                    ret = BCUtil.VerifyMsg(sigData, srcData);
                }
            }
            catch (Exception ex)
            {
                Globals.logger.Error("VerifyMsgDetached:" + ex);
            }

            if (!ret)
            {
                return ReturnUtil.Error(Errs.ErrCode.VfySigMsgFail);
            }
            else
            {
                return ReturnUtil.Success("VALID");
            }
        }

        /// <summary>
        /// Encapsulated counterpart of the certificate overload of SignMsgDetached: BCUtil.SignMsg
        /// with true, with the same empty-result failure rule.
        /// </summary>
        public ERet SignMsgEncapsulated(string srcData, X509Certificate2 sigCert, string sigAlg = Consts.SigSHA1)
        {
            string sigRes = string.Empty;
            try
            {
                if (sigCert == null)
                {
                    Globals.logger.Error(Errs.ErrMsg.CertEmpty);
                }
                else
                {
                    sigRes = BCUtil.SignMsg(srcData, sigCert, sigAlg, true);
                }
            }
            catch (Exception ex)
            {
                Globals.logger.Error("EnvelopMsg:" + ex);
            }

            if (string.IsNullOrEmpty(sigRes))
            {
                return ReturnUtil.Error(Errs.ErrCode.SigMsgFail);
            }
            else
            {
                return ReturnUtil.Success(sigRes);
            }
        }

        /// <summary>
        /// Encapsulated counterpart of the DN overload of SignMsgDetached: same lookup, then
        /// BCUtil.SignMsgPKCS7 with true.
        /// </summary>
        public  ERet SignMsgEncapsulated(string srcData, string certDn, string sigAlg = Consts.SigSHA1)
        {
            string sigRes = string.Empty;
            try
            {
                var cert = Utils.CertUtil.GetAvailableSingleCert((int)X509KeyUsageFlags.DigitalSignature, certDn);
                if (cert == null)
                {
                    Globals.logger.Error(Errs.ErrMsg.CertEmpty);
                }
                else
                {
                    sigRes = BCUtil.SignMsgPKCS7(srcData, cert, sigAlg, true);
                }
            }
            catch (Exception ex)
            {
                Globals.logger.Error("SignMsgEncapsulated:" + ex);
            }

            if (string.IsNullOrEmpty(sigRes))
            {
                return ReturnUtil.Error(Errs.ErrCode.SigMsgFail);
            }
            else
            {
                return ReturnUtil.Success(sigRes);
            }
        }

        /// <summary>
        /// Loads the PFX and forwards to the certificate overload above; load failures return
        /// ReturnUtil.Exception.
        /// </summary>
        public ERet SignMsgEncapsulatedPfx(string srcData, string pfxFile, string pfxPwd, string sigAlg = Consts.SigSHA1)
        {
            try
            {
                X509Certificate2 sigCert = new X509Certificate2(pfxFile, pfxPwd, X509KeyStorageFlags.Exportable);
                return this.SignMsgEncapsulated(srcData, sigCert, sigAlg);
            }
            catch (Exception ex)
            {
                Globals.logger.Error("SignMsgEncapsulated:" + ex);
                return ReturnUtil.Exception(ex);
            }
        }

        /// <summary>
        /// Uses the one-argument BCUtil.VerifyMsg, with no source text supplied; the failure rules
        /// match VerifyMsgDetached.
        /// </summary>
        public ERet VerifyMsgEncapsulated(string sigData)
        {
            bool ret = false;
            try
            {
                if (!string.IsNullOrEmpty(sigData))
                {
                    ret = BCUtil.VerifyMsg(sigData);
                }
            }
            catch (Exception ex)
            {
                Globals.logger.Error("VerifyMsgEncapsulated:" + ex);
            }

            if (!ret)
            {
                return ReturnUtil.Error(Errs.ErrCode.VfySigMsgFail);
            }
            else
            {
                return ReturnUtil.Success("VALID");
            }
        }

        /// <summary>
        /// Looks the signer up once and signs every entry with BCUtil.SignMsgPKCS7, with
        /// encapsulate applied to all of them. The result is an array in input order or, when
        /// bSrcKey is true, a dictionary from source text to signature.
        /// </summary>
        public ERet SignMsgMulti(string[] srcDatas, string certDn,
            string sigAlg = Consts.SigSHA1, bool encapsulate = false, bool bSrcKey = false)
        {
            try
            {
                var cert = Utils.CertUtil.GetAvailableSingleCert((int)X509KeyUsageFlags.DigitalSignature, certDn);
                if (cert == null)
                {
                    Globals.logger.Error(Errs.ErrMsg.CertEmpty);
                }
                else
                {
                    // A null srcDatas throws here and ends as SigMsgFail; an empty array succeeds
                    // with an empty array or dictionary.
                    int num = srcDatas.Length;
                    string[] signList = new string[num];
                    for (int i = 0; i < num; i++)
                    {
                        // An exception on any entry abandons the whole batch with SigMsgFail; a
                        // null signature is kept as a null element.
                        signList[i] = BCUtil.SignMsgPKCS7(srcDatas[i], cert, sigAlg, encapsulate);
                    }
                    if (bSrcKey)
                    {
                        Dictionary<string, string> srcsign = new Dictionary<string, string>();
                        for (int i = 0; i < num; i++)
                        {
                            // The indexer overwrites rather than throwing, so duplicate sources
                            // keep the last signature: {"a", "a"} gives one entry. A null source
                            // throws and ends as SigMsgFail.
                            srcsign[srcDatas[i]] = signList[i];
                        }
                        return ReturnUtil.Success(srcsign);
                    }
                    else
                    {
                        return ReturnUtil.Success(signList);
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.logger.Error("SignMsgEncapsulated:" + ex);
            }
            // Reached after a null certificate or any exception; only the two success returns skip
            // it.
            return ReturnUtil.Error(Errs.ErrCode.SigMsgFail);
        }

        /// <summary>
        /// Shared body of the certificate-based file signers: BCUtil.SignFile makes the bytes from
        /// the path, SetFileSigRes turns them into a path or Base64 text, and an empty outcome
        /// becomes SigFileFail.
        /// </summary>
        private ERet SignFile(string srcFile, string sigFile, X509Certificate2 sigCert,
            string sigAlg, bool encapsulate)
        {
            string sigRes = string.Empty;
            try
            {
                if (sigCert == null)
                {
                    Globals.logger.Error(Errs.ErrMsg.CertEmpty);
                }
                else
                {
                    byte[] sigBytes = BCUtil.SignFile(srcFile, sigCert, sigAlg, encapsulate);
                    sigRes = SetFileSigRes(sigBytes, sigFile, encapsulate);
                }
            }
            catch (Exception ex)
            {
                Globals.logger.Error("SignFileDetached:" + ex);
            }

            if (string.IsNullOrEmpty(sigRes))
            {
                return ReturnUtil.Error(Errs.ErrCode.SigFileFail);
            }
            else
            {
                return ReturnUtil.Success(sigRes);
            }
        }

        public ERet SignFileDetached(string srcFile, string sigFile, X509Certificate2 sigCert, string sigAlg = Consts.SigSHA1)
        {
            return SignFile(srcFile, sigFile, sigCert, sigAlg, false);
        }

        public ERet SignFileEncapsulated(string srcFile, string sigFile, X509Certificate2 sigCert, string sigAlg = Consts.SigSHA1)
        {
            return SignFile(srcFile, sigFile, sigCert, sigAlg, true);
        }

        /// <summary>
        /// Calls the private SignFile directly, which gives the same result as the public
        /// certificate wrapper; PFX load failures return ReturnUtil.Exception.
        /// </summary>
        public ERet SignFileDetachedPfx(string srcFile, string sigFile, string pfxfile, string pfxpwd, string sigAlg = Consts.SigSHA1)
        {
            try
            {
                X509Certificate2 sigCert = new X509Certificate2(pfxfile, pfxpwd, X509KeyStorageFlags.Exportable);
                return this.SignFile(srcFile, sigFile, sigCert, sigAlg, false);
            }
            catch (Exception ex)
            {
                Globals.logger.Error("SignFileDetachedPfx:" + ex);
                return ReturnUtil.Exception(ex);
            }
        }

        public ERet SignFileEncapsulatedPfx(string srcFile, string sigFile, string pfxfile, string pfxpwd, string sigAlg = Consts.SigSHA1)
        {
            try
            {
                X509Certificate2 sigCert = new X509Certificate2(pfxfile, pfxpwd, X509KeyStorageFlags.Exportable);
                return this.SignFile(srcFile, sigFile, sigCert, sigAlg, true);
            }
            catch (Exception ex)
            {
                Globals.logger.Error("SignFileEncapsulatedPfx:" + ex);
                return ReturnUtil.Exception(ex);
            }
        }

        /// <summary>
        /// sigFile is either a path or the signature itself: when no file exists at that path, the
        /// string is converted with FnUtil.StrToBytes and verified as data, so a mistyped path ends
        /// as VfySigFileFail rather than FileNotFound. Only a true verification returns VALID.
        /// </summary>
        public ERet VerifyFileDetached(string sigFile, string srcFile)
        {
            bool ret = false;
            byte[] sigbytes = null;
            try
            {
                if (File.Exists(sigFile))
                {
                    sigbytes = File.ReadAllBytes(sigFile);
                }
                else
                {
                    sigbytes = FnUtil.StrToBytes(sigFile);
                }
                ret = BCUtil.VerifyFileDetached(sigbytes, srcFile);
            }
            catch (Exception ex)
            {
                Globals.logger.Error("VerifyFileDetached:" + ex);
            }

            if (!ret)
            {
                return ReturnUtil.Error(Errs.ErrCode.VfySigFileFail);
            }
            else
            {
                return ReturnUtil.Success("VALID");
            }
        }

        /// <summary>
        /// Same path-or-data handling of sigFile as VerifyFileDetached, verified by
        /// BCUtil.VerifyFileEncapsulated with no separate source.
        /// </summary>
        public ERet VerifyFileEncapsulated(string sigFile)
        {
            bool ret = false;
            byte[] sigbytes = null;
            try
            {
                if (File.Exists(sigFile))
                {
                    sigbytes = File.ReadAllBytes(sigFile);
                }
                else
                {
                    sigbytes = FnUtil.StrToBytes(sigFile);
                }
                ret = BCUtil.VerifyFileEncapsulated(sigbytes);
            }
            catch (Exception ex)
            {
                Globals.logger.Error("VerifyFileEncapsulated:" + ex);
            }

            if (!ret)
            {
                return ReturnUtil.Error(Errs.ErrCode.VfySigFileFail);
            }
            else
            {
                return ReturnUtil.Success("VALID");
            }
        }

        /// <summary>
        /// DN-based counterpart of SignFile: the same DigitalSignature lookup as the message
        /// methods, bytes from BCUtil.SignFilePKCS7, then SetFileSigRes.
        /// </summary>
        private ERet SignFilePKCS7(string srcFile, string sigFile, string certDn, string sigAlg, bool encapsulate)
        {
            string sigRes = string.Empty;
            try
            {
                var cert = Utils.CertUtil.GetAvailableSingleCert((int)X509KeyUsageFlags.DigitalSignature, certDn);
                if (cert == null)
                {
                    Globals.logger.Error(Errs.ErrMsg.CertEmpty);
                }
                else
                {
                    byte[] sigBytes = BCUtil.SignFilePKCS7(srcFile, cert, sigAlg, encapsulate);
                    sigRes = SetFileSigRes(sigBytes, sigFile, encapsulate);
                }
            }
            catch (Exception ex)
            {
                Globals.logger.Error("SignFileDetached:" + ex);
            }

            if (string.IsNullOrEmpty(sigRes))
            {
                return ReturnUtil.Error(Errs.ErrCode.SigFileFail);
            }
            else
            {
                return ReturnUtil.Success(sigRes);
            }
        }

        /// <summary>
        /// 获取签名文件
        /// </summary>
        public ERet SignFileDetached(string srcFile, string sigFile, string certDn, string sigAlg = Consts.SigSHA1)
        {
            return this.SignFilePKCS7(srcFile, sigFile, certDn, sigAlg, false);
        }

        public ERet SignFileEncapsulated(string srcFile, string sigFile, string certDn, string sigAlg = Consts.SigSHA1)
        {
            return this.SignFilePKCS7(srcFile, sigFile, certDn, sigAlg, true);
        }

        /// <summary>
        /// Chooses the output form. Encapsulated bytes are written raw to sigFile and the path is
        /// returned; detached bytes become Base64, written as text when sigFile is given (returning
        /// the path) or returned directly when sigFile is null or empty. Null sigBytes gives the
        /// empty string, which SignFile and SignFilePKCS7 report as SigFileFail.
        /// </summary>
        internal static string SetFileSigRes(byte[] sigBytes, string sigFile, bool encapsulate)
        {
            string sigRes = string.Empty;
            if (sigBytes != null)
            {
                if (encapsulate)
                {
                    FnUtil.BytesToFile(sigBytes, sigFile);
                    sigRes = sigFile;
                }
                else
                {
                    sigRes = Convert.ToBase64String(sigBytes);
                    if (!string.IsNullOrEmpty(sigFile))
                    {
                        File.WriteAllText(sigFile, sigRes);
                        sigRes = sigFile;
                    }
                }
            }
            return sigRes;
        }

        /// <summary>
        /// Fixes encapsulate to true, so the final signature is written raw to outFile and the path
        /// is returned.
        /// </summary>
        public ERet Sig_Enc_SigFileAttach(string srcFile, string outFile, string certDn, string keybase64,
            string sigAlg = Consts.SigSHA1, string encalg = Consts.EncRC4)
        {
            return this.Mix_Sig_Enc_SigFileAttach(srcFile, outFile, certDn, keybase64, sigAlg, encalg, true);
        }

        /// <summary>
        /// Signs, encrypts, then signs again: srcFile's bytes are signed encapsulated, that
        /// signature is enveloped by SM.EnvelopFileSM4 under keybase64, and the ciphertext is
        /// signed encapsulated with the same certificate. Both signatures are encapsulated
        /// regardless of the argument; encapsulate only picks how SetFileSigRes stores the final
        /// bytes.
        /// </summary>
        public ERet Mix_Sig_Enc_SigFileAttach(string srcFile, string outFile, string certDn, string keybase64,
            string sigAlg, string encalg, bool encapsulate)
        {
            try
            {
                var cert = Utils.CertUtil.GetAvailableSingleCert((int)X509KeyUsageFlags.DigitalSignature, certDn);
                if (cert == null)
                {
                    Globals.logger.Error(Errs.ErrMsg.CertEmpty);
                }
                else
                {
                    // Reads the whole file into memory; a missing or unreadable file throws and
                    // ends as SigFileFail.
                    byte[] sigBytes = BCUtil.SignFilePKCS7(File.ReadAllBytes(srcFile), cert, sigAlg, true);
                    if (sigBytes != null)
                    {
                        byte[] cipherBytes = SM.EnvelopFileSM4(sigBytes, keybase64);
                        if (cipherBytes == null)
                        {
                            return ReturnUtil.Error(Errs.ErrCode.EncFileFail);
                        }
                        //第二次签名（签名原文是第一次签名后再进行SM4加密的）
                        //第二次签名的原文是包过第一次签名的结果，因此是包过式的
                        sigBytes = BCUtil.SignFilePKCS7(cipherBytes, cert, sigAlg, true);
                        if (sigBytes == null)
                        {
                            Globals.logger.Error("第二次签名失败");
                            return ReturnUtil.Error(Errs.ErrCode.SigFileFail);
                        }
                        // With encapsulate false and no outFile, the Base64 text itself is the
                        // success payload.
                        return ReturnUtil.Success(SetFileSigRes(sigBytes, outFile, encapsulate));
                    }
                    else
                    {
                        Globals.logger.Error("第一次签名失败");
                        return ReturnUtil.Error(Errs.ErrCode.SigFileFail);
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.logger.Error("SignFileDetached:" + ex);
            }
            finally
            {
                // Runs on every exit, including the returns inside the try block.
                GC.Collect();
            }

            // Reached after a null certificate or an exception.
            return ReturnUtil.Error(Errs.ErrCode.SigFileFail);
        }

        /// <summary>
        /// Maps BCUtil.CheckFileType's number: 0 gives NotSigEncFile, 1 a FileType with IsSigFile
        /// set, 2 one with IsEncFile set, -1 FileNotFound, and any other value or an exception
        /// gives Exp. The ERet created first is never returned untouched, since every branch
        /// returns early or replaces it.
        /// </summary>
        public ERet CheckFileType(string FilePath)
        {
            ERet ret = new ERet();
            try
            {
                int hasSigOrEnv = BCUtil.CheckFileType(FilePath);
                if (hasSigOrEnv == 0)
                {
                    return ReturnUtil.Error(Errs.ErrCode.NotSigEncFile);
                }
                else if (hasSigOrEnv == 1)
                {
                    return ReturnUtil.Success(new FileType { IsEncFile = false, IsSigFile = true });
                }
                else if (hasSigOrEnv == 2)
                {
                    return ReturnUtil.Success(new FileType { IsEncFile = true, IsSigFile = false });
                }
                else if (hasSigOrEnv == -1)
                {
                    ret = ReturnUtil.Error(Errs.ErrCode.FileNotFound);
                }
                else
                {
                    ret = ReturnUtil.Error(Errs.ErrCode.Exp);
                }
            }
            catch (Exception ex)
            {
                Globals.logger.Error("CheckFileType:" + ex);
                ret = ReturnUtil.Error(Errs.ErrCode.Exp);
            }

            return ret;
        }
    }
}
