/*
 * Exposes signing, verification, enveloping and decryption operations as methods that each take
 * one JSON parameter string and return a string. Each method deserializes the JSON into a
 * dictionary, has ApiUtil.CheckParams test it against a fixed list of required keys, reads the
 * values and hands them to a fresh EvteNo instance. Some fields first have '@' and spaces turned
 * back into '+'. A rejected parameter set returns the serialized CodeCla.CD08000046() result. Any
 * exception is logged and replaced by that instance's GetLastError() text. The static
 * IsNeedCheckAuthorizeOn flag decides whether five signing methods also demand pin and proID, and
 * GetSigPack posts signed seal and certificate data to the url field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRIDEVIOAdapt;
using EvteNo;
using Pridevio.Security;
using Pridevio.Utils;
using Pridevio.Utils.NLog;

namespace EvteNo.BLL
{
    public class PRIDEVIO_InterFace
    {
        /// <summary>
        /// One logger instance is shared by every call on every instance of this class; each catch
        /// block writes the exception here before swapping in the service's error text.
        /// </summary>
        private static NLogger logger = NLogger.GetInstance();

        /// <summary>
        /// Read by SignMsgDetached, SignMsg, SignFileDetachedToMsg, SignFile and
        /// SignHashMsgDetached to pick which key list is required; when true those methods also
        /// demand "pin" and "proID", when false only the shorter list is checked. Being static,
        /// changing it affects all instances at once.
        /// </summary>
        private static Boolean IsNeedCheckAuthorizeOn = false;

        /// <summary>
        /// Signs the "data" value with the key named by "dn" using "hashAlg" and returns whatever
        /// EvteNo.SignMsgDetached produces; it is the only single-message method that forces a
        /// garbage collection after every call.
        /// </summary>
        public String SignMsgDetached(String parmStr)
        {
            String result = String.Empty;
            // A new service per call; the catch block below reads GetLastError from this same
            // instance, so the error text reflects what this instance recorded.
            EvteNo service = new EvteNo();

            if (IsNeedCheckAuthorizeOn)
            {
                try
                {
                    // With the flag on, all five keys must pass CheckParams or nothing is signed
                    // and the CD08000046 result is returned instead.
                    String[] need = { "data", "dn", "hashAlg", "pin", "proID" };
                    Dictionary<String, String> dictParm = JsonUtil.DeserializeDict<String>(parmStr);
                    if (ApiUtil.CheckParams(dictParm, need))
                    {
                        String inMsg = dictParm["data"].ToString();
                        String dn = dictParm["dn"].ToString();
                        String hashAlg = dictParm["hashAlg"].ToString();
                        String pin = dictParm["pin"].ToString();
                        // Restores '+' characters that arrived as '@' or as spaces, e.g. "ab@c d"
                        // becomes "ab+c+d"; the '@' replacement runs first but the order does not
                        // change the outcome.
                        String proId = dictParm["proID"].ToString().Replace("@", "+").Replace(" ", "+");
                        result = service.SignMsgDetached(inMsg, dn, hashAlg);
                    }
                    else
                    {
                        // A failed parameter check is not an exception: the method returns
                        // normally with the serialized CodeCla.CD08000046() object as its result.
                        result = JsonUtil.Serialize(CodeCla.CD08000046());
                    }

                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                    // Any exception thrown while parsing, reading keys (for example ToString on a
                    // null value) or signing ends here, so callers get a string rather than an
                    // exception.
                    result = service.GetLastError();
                }
                finally
                {
                    // The finally block runs on both the success and the failure path, after
                    // result has been set, so a full collection is forced on every call regardless
                    // of outcome.
                    GC.Collect();
                }
                return result;
            }
            else {
                try
                {
                    // Without the flag only data, dn and hashAlg are required; extra keys in the
                    // JSON are simply ignored.
                    String[] need = { "data", "dn", "hashAlg" };
                    Dictionary<String, String> dictParm = JsonUtil.DeserializeDict<String>(parmStr);
                    if (ApiUtil.CheckParams(dictParm, need))
                    {
                        String inMsg = dictParm["data"].ToString();
                        String dn = dictParm["dn"].ToString();                        
                        String hashAlg = dictParm["hashAlg"].ToString();
                        result = service.SignMsgDetached(inMsg, dn, hashAlg);
                    }
                    else
                    {
                        result = JsonUtil.Serialize(CodeCla.CD08000046());
                    }
                    

                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                    result = service.GetLastError();
                }
                finally
                {
                    GC.Collect();
                }
                return result;
            }
        }
        /// <summary>
        /// Batch form of SignMsgDetached: a list of messages under "datas" is signed in one
        /// EvteNo.SignMsgsDetached call.
        /// </summary>
        public String SignMsgsDetached(String parmStr)
        {
            String result = String.Empty;
            EvteNo service = new EvteNo();
            try
            {
                String[] need = { "datas", "dn", "hashAlg" };
                // The dictionary is typed Object rather than String so the "datas" value can hold
                // a JSON array instead of a single string.
                Dictionary<String, Object> dictParm = JsonUtil.DeserializeDict<Object>(parmStr);
                if (ApiUtil.CheckParams(dictParm, need))
                {
                    // FnUtil.ToList turns the deserialized "datas" value into the string list the
                    // service expects; dn and hashAlg are still read via ToString.
                    List<String> l_inMsgs = FnUtil.ToList(dictParm["datas"]);
                    String dn = dictParm["dn"].ToString();
                    String hashAlg = dictParm["hashAlg"].ToString();
                    result = service.SignMsgsDetached(l_inMsgs, dn, hashAlg);
                }
                else
                {
                    result = JsonUtil.Serialize(CodeCla.CD08000046());
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex);
                result = service.GetLastError();
            }
            finally
            {
                // As in SignMsgDetached, a collection is forced whether signing succeeded, was
                // rejected or threw.
                GC.Collect();
            }
            return result;
        }

        /// <summary>
        /// Attached-signature counterpart of SignMsgDetached with the same key lists and flag
        /// switch, but without the forced garbage collection.
        /// </summary>
        public String SignMsg(String parmStr)
        {
            String result = String.Empty;
            EvteNo service = new EvteNo();
            // The flag branch creates a second EvteNo (l_service) for the signing call, while the
            // catch block still reads GetLastError from the outer service instance.
            if (IsNeedCheckAuthorizeOn)
            {
                try
                {
                    String[] need = { "data", "dn", "hashAlg", "pin", "proID" };
                    Dictionary<String, String> dictParm = JsonUtil.DeserializeDict<String>(parmStr);
                    if (ApiUtil.CheckParams(dictParm, need))
                    {
                        EvteNo l_service = new EvteNo();
                        String inMsg = dictParm["data"].ToString();
                        String dn = dictParm["dn"].ToString();
                        String hashAlg = dictParm["hashAlg"].ToString();
                        String pin = dictParm["pin"].ToString();
                        String proId = dictParm["proID"].ToString().Replace("@", "+").Replace(" ", "+");
                        result = l_service.SignMsg(inMsg, dn, hashAlg);
                    }
                    else
                    {
                        result = JsonUtil.Serialize(CodeCla.CD08000046());
                    }

                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                    result = service.GetLastError();
                }
            }
            else {
                try
                {
                    // Default path: only data, dn and hashAlg are required.
                    String[] need = { "data", "dn", "hashAlg" };
                    Dictionary<String, String> dictParm = JsonUtil.DeserializeDict<String>(parmStr);
                    if (ApiUtil.CheckParams(dictParm, need))
                    {
                        String inMsg = dictParm["data"].ToString();
                        String dn = dictParm["dn"].ToString();
                        String hashAlg = dictParm["hashAlg"].ToString();

                        result = service.SignMsg(inMsg, dn, hashAlg);
                    }
                    else
                    {
                        result = JsonUtil.Serialize(CodeCla.CD08000046());
                    }

                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                    result = service.GetLastError();
                }
            }
            return result;
        }
        /// <summary>
        /// Batch attached signing: each string in the "datas" list is passed to EvteNo.SignMsgs
        /// together with one dn and one hashAlg.
        /// </summary>
        public String SignMsgs(String parmStr)
        {
            // Left unassigned on purpose is allowed here because every path (success, rejected
            // parameters, exception) assigns result before the return.
            String result;
            EvteNo service = new EvteNo();

            try
            {
                String[] need = { "datas", "dn", "hashAlg" };
                // Object-typed dictionary for the same reason as SignMsgsDetached: "datas" is an
                // array.
                Dictionary<String, Object> dictParm = JsonUtil.DeserializeDict<Object>(parmStr);
                if (ApiUtil.CheckParams(dictParm, need))
                {
                    List<String> l_InMsgs = FnUtil.ToList(dictParm["datas"]);
                    String dn = dictParm["dn"].ToString();
                    String hashAlg = dictParm["hashAlg"].ToString();
                    result = service.SignMsgs(l_InMsgs, dn, hashAlg);
                }
                else
                {
                    result = JsonUtil.Serialize(CodeCla.CD08000046());
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                result = service.GetLastError();
            }
            return result;
        }
        /// <summary>
        /// Signs the contents of the file path given in "srcFile" and returns the detached
        /// signature as a message string from EvteNo.SignFileDetachedToMsg.
        /// </summary>
        public String SignFileDetachedToMsg(String parmStr)
        {
            String result = String.Empty;
            EvteNo service = new EvteNo();

            if (IsNeedCheckAuthorizeOn)
            {
                try
                {
                    String[] need = { "srcFile", "dn", "hashAlg", "pin", "proID" };
                    Dictionary<String, String> dictParm = JsonUtil.DeserializeDict<String>(parmStr);
                    if (ApiUtil.CheckParams(dictParm, need))
                    {
                        EvteNo l_service = new EvteNo();
                        String srcFile = dictParm["srcFile"].ToString();
                        String dn = dictParm["dn"].ToString();
                        String hashAlg = dictParm["hashAlg"].ToString();
                        String pin = dictParm["pin"].ToString();
                        String proId = dictParm["proID"].ToString().Replace("@", "+").Replace(" ", "+");
                        result = l_service.SignFileDetachedToMsg(srcFile, dn, hashAlg);
                    }
                    else
                    {
                        result = JsonUtil.Serialize(CodeCla.CD08000046());
                    }

                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                    result = service.GetLastError();
                }
            }
            else {
                try
                {
                    // Only srcFile, dn and hashAlg are needed by default; no output path is
                    // involved because the signature comes back in the result.
                    String[] need = { "srcFile", "dn", "hashAlg" };
                    Dictionary<String, String> dictParm = JsonUtil.DeserializeDict<String>(parmStr);
                    if (ApiUtil.CheckParams(dictParm, need))
                    {
                        String srcFile = dictParm["srcFile"].ToString();
                        String dn = dictParm["dn"].ToString();
                        String hashAlg = dictParm["hashAlg"].ToString();
                        
                        result = service.SignFileDetachedToMsg(srcFile, dn, hashAlg);
                    }
                    else
                    {
                        result = JsonUtil.Serialize(CodeCla.CD08000046());
                    }

                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                    result = service.GetLastError();
                }
            }
            return result;
        }
        /// <summary>
        /// Signs the file at "srcFile" and lets the service write its output to "outFile"; the
        /// returned string is whatever EvteNo.SignFile reports.
        /// </summary>
        public String SignFile(String parmStr)
        {
            String result = String.Empty;
            EvteNo service = new EvteNo();

            if (IsNeedCheckAuthorizeOn)
            {
                try
                {
                    // With the flag on, six keys are required: the two paths, dn, hashAlg, pin and
                    // proID.
                    String[] need = { "srcFile", "outFile", "dn", "hashAlg", "pin", "proID" };
                    Dictionary<String, String> dictParm = JsonUtil.DeserializeDict<String>(parmStr);
                    if (ApiUtil.CheckParams(dictParm, need))
                    {
                        EvteNo l_service = new EvteNo();
                        String srcFile = dictParm["srcFile"].ToString();
                        String outFile = dictParm["outFile"].ToString();
                        String dn = dictParm["dn"].ToString();
                        String hashAlg = dictParm["hashAlg"].ToString();
                        String pin = dictParm["pin"].ToString();
                        String proId = dictParm["proID"].ToString().Replace("@", "+").Replace(" ", "+");
                        result = l_service.SignFile(srcFile, outFile, dn, hashAlg);
                    }
                    else
                    {
                        result = JsonUtil.Serialize(CodeCla.CD08000046());
                    }

                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                    result = service.GetLastError();
                }
            }
            else {
                try
                {
                    String[] need = { "srcFile", "outFile", "dn", "hashAlg" };
                    Dictionary<String, String> dictParm = JsonUtil.DeserializeDict<String>(parmStr);
                    if (ApiUtil.CheckParams(dictParm, need))
                    {
                        String srcFile = dictParm["srcFile"].ToString();
                        String outFile = dictParm["outFile"].ToString();
                        String dn = dictParm["dn"].ToString();
                        String hashAlg = dictParm["hashAlg"].ToString();
                        
                        // Argument order is source path, output path, dn, hashAlg; swapping the
                        // two paths would write to the source location.
                        result = service.SignFile(srcFile, outFile, dn, hashAlg);
                    }
                    else
                    {
                        result = JsonUtil.Serialize(CodeCla.CD08000046());
                    }

                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                    result = service.GetLastError();
                }
            }
            return result;
        }
        /// <summary>
        /// Checks a detached signature ("signVal") against the original "data" and returns
        /// EvteNo.VerifyMsgDetached's result.
        /// </summary>
        public String VerifyMsgDetached(String parmStr)
        {
            String result = String.Empty;
            EvteNo service = new EvteNo();
            try
            {
                String[] need = { "signVal", "data" };
                Dictionary<String, String> dictParm = JsonUtil.DeserializeDict<String>(parmStr);
                if (ApiUtil.CheckParams(dictParm, need))
                {
                    String l_inMsg = dictParm["data"].ToString();
                    String l_Val = dictParm["signVal"].ToString();
                    // The signature value gets the same '@'/space to '+' repair as proID; "data"
                    // itself is passed unchanged.
                    l_Val = l_Val.Replace("@", "+");
                    l_Val = l_Val.Replace(" ", "+");
                    // The service takes the signature first and the original message second, the
                    // reverse of the order of the need array.
                    result = service.VerifyMsgDetached(l_Val, l_inMsg);
                }
                else
                {
                    result = JsonUtil.Serialize(CodeCla.CD08000046());
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex);
                result = service.GetLastError();
            }
            return result;
        }

        /// <summary>
        /// Verifies an attached signature, so only "signVal" is required; the original content is
        /// expected to be inside the signed value.
        /// </summary>
        public String VerifyMsg(String parmStr)
        {
            String result = String.Empty;
            EvteNo service = new EvteNo();
            try
            {
                String[] need = { "signVal" };
                Dictionary<String, String> dictParm = JsonUtil.DeserializeDict<String>(parmStr);
                if (ApiUtil.CheckParams(dictParm, need))
                {
                    // Repairs '+' characters in the signature before verification, e.g. "x y@z"
                    // becomes "x+y+z".
                    String l_Val = dictParm["signVal"].ToString();
                    l_Val = l_Val.Replace("@", "+");
                    l_Val = l_Val.Replace(" ", "+");
                    result = service.VerifyMsg(l_Val);
                }
                else
                {
                    result = JsonUtil.Serialize(CodeCla.CD08000046());
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex);
                result = service.GetLastError();
            }
            return result;
        }
        /// <summary>
        /// Verifies a detached signature against the file whose path is in "srcFile"; only the
        /// signature is repaired, the path is used as given.
        /// </summary>
        public String VerifyFileDetached(String parmStr)
        {
            String result = String.Empty;
            EvteNo service = new EvteNo();
            try
            {
                String[] need = { "signVal", "srcFile" };
                Dictionary<String, String> dictParm = JsonUtil.DeserializeDict<String>(parmStr);
                if (ApiUtil.CheckParams(dictParm, need))
                {
                    String l_Val = dictParm["signVal"].ToString();
                    String l_SrcFile = dictParm["srcFile"].ToString();
                    l_Val = l_Val.Replace("@", "+");
                    l_Val = l_Val.Replace(" ", "+");
                    // Signature first, file path second, matching the VerifyMsgDetached
                    // convention.
                    result = service.VerifyFileDetached(l_Val, l_SrcFile);
                }
                else
                {
                    result = JsonUtil.Serialize(CodeCla.CD08000046());
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex);
                result = service.GetLastError();
            }
            return result;
        }
        /// <summary>
        /// Verifies one signature value against several files whose paths arrive as one
        /// comma-separated string.
        /// </summary>
        public String VerifyFilesDetached(String parmStr)
        {
            string result = String.Empty;
            EvteNo service = new EvteNo();
            try
            {
                String[] need = { "signValFile", "srcFiles" };
                Dictionary<String, String> dictParm = JsonUtil.DeserializeDict<String>(parmStr);
                if (ApiUtil.CheckParams(dictParm, need))
                {
                    // "signValFile" gets the same '+' repair as other signature values before use.
                    String l_hashVal = dictParm["signValFile"].ToString();
                    l_hashVal = l_hashVal.Replace("@", "+");
                    l_hashVal = l_hashVal.Replace(" ", "+");
                    // Splits on commas and drops empty pieces, so "a.txt,,b.txt," yields the two
                    // entries "a.txt" and "b.txt"; spaces around names are not trimmed.
                    List<String> l_SrcFiles = new List<String>(dictParm["srcFiles"].ToString().Split(new String[] { "," }, StringSplitOptions.RemoveEmptyEntries));
                    result = service.VerifyFilesDetached(l_hashVal, l_SrcFiles);
                }
                else
                {
                    result = JsonUtil.Serialize(CodeCla.CD08000046());
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex);
                result = service.GetLastError();
            }
            return result;
        }
        /// <summary>
        /// Signs a value that is passed in already as "hashDatas" (a single string) with the given
        /// dn and hashAlg, returning EvteNo.SignHashMsgDetached's result; the flag switch works as
        /// in SignMsg.
        /// </summary>
        public String SignHashMsgDetached(String parmStr)
        {
            String result = String.Empty;
            EvteNo service = new EvteNo();

            if (IsNeedCheckAuthorizeOn)
            {
                try
                {
                    // Flag-on key list: hashDatas, dn, hashAlg, pin and proID.
                    String[] need = { "hashDatas", "dn", "hashAlg", "pin", "proID" };
                    Dictionary<String, String> dictParm = JsonUtil.DeserializeDict<String>(parmStr);
                    if (ApiUtil.CheckParams(dictParm, need))
                    {
                        EvteNo l_service = new EvteNo();
                        String hashDatas = dictParm["hashDatas"].ToString();
                        String dn = dictParm["dn"].ToString();
                        String hashAlg = dictParm["hashAlg"].ToString();
                        String pin = dictParm["pin"].ToString();
                        String proId = dictParm["proID"].ToString().Replace("@", "+").Replace(" ", "+");
                        result = l_service.SignHashMsgDetached(hashDatas, dn, hashAlg);
                    }
                    else
                    {
                        result = JsonUtil.Serialize(CodeCla.CD08000046());
                    }

                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                    result = service.GetLastError();
                }
            }
            else {
                try
                {
                    // Default path: hashDatas, dn and hashAlg only.
                    String[] need = { "hashDatas", "dn", "hashAlg" };
                    Dictionary<String, String> dictParm = JsonUtil.DeserializeDict<String>(parmStr);
                    if (ApiUtil.CheckParams(dictParm, need))
                    {
                        String hashDatas = dictParm["hashDatas"].ToString();
                        String dn = dictParm["dn"].ToString();
                        String hashAlg = dictParm["hashAlg"].ToString();
                        result = service.SignHashMsgDetached(hashDatas, dn, hashAlg);
                    }
                    else
                    {
                        result = JsonUtil.Serialize(CodeCla.CD08000046());
                    }

                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                    result = service.GetLastError();
                }
            }
            return result;
        }

        /// <summary>
        /// Verifies "signVal" against "srcFiles"; unlike VerifyFilesDetached the srcFiles value is
        /// not split and is handed to the service as one string.
        /// </summary>
        public String VerifyHashMsgDetached(String parmStr)
        {
            String result = String.Empty;
            EvteNo service = new EvteNo();
            try
            {
                String[] need = { "signVal", "srcFiles" };
                Dictionary<String, String> dictParm = JsonUtil.DeserializeDict<String>(parmStr);
                if (ApiUtil.CheckParams(dictParm, need))
                {
                    String l_Val = dictParm["signVal"].ToString();
                    l_Val = l_Val.Replace("@", "+");
                    l_Val = l_Val.Replace(" ", "+");
                    String srcFiles = dictParm["srcFiles"].ToString();
                    // Signature is repaired, srcFiles is passed raw, in that argument order.
                    result = service.VerifyHashMsgDetached(l_Val, srcFiles);
                }
                else
                {
                    result = JsonUtil.Serialize(CodeCla.CD08000046());
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex);
                result = service.GetLastError();
            }
            return result;
        }
        /// <summary>
        /// Encrypts "data" for the recipient described by "certInfo" with algorithm "encAlg",
        /// returning EvteNo.EnvelopMsg's result.
        /// </summary>
        public String EnvelopMsg(String parmStr)
        {
            String result = String.Empty;
            EvteNo service = new EvteNo();
            try
            {
                String[] need = { "data", "certInfo", "encAlg" };
                Dictionary<String, String> dictParm = JsonUtil.DeserializeDict<String>(parmStr);
                if (ApiUtil.CheckParams(dictParm, need))
                {
                    String l_inMsg = dictParm["data"].ToString();
                    String l_certinfo = dictParm["certInfo"].ToString();
                    String l_encAlg = dictParm["encAlg"].ToString();
                    // Here spaces are replaced before '@'; both become '+', so the result equals
                    // the other methods' order, e.g. "a b@c" becomes "a+b+c".
                    l_certinfo = l_certinfo.Replace(" ","+");
                    l_certinfo = l_certinfo.Replace("@","+");
                    result = service.EnvelopMsg(l_inMsg, l_certinfo, l_encAlg);
                }
                else
                {
                    result = JsonUtil.Serialize(CodeCla.CD08000046());
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex);
                result = service.GetLastError();
            }
            return result;
        }

        /// <summary>
        /// Batch enveloping: every string in the "datas" array is encrypted for the same certInfo
        /// and encAlg in one service call.
        /// </summary>
        public String EnvelopMsgs(String parmStr)
        {
            String result = String.Empty;
            EvteNo service = new EvteNo();
            try
            {
                String[] need = { "datas", "certInfo", "encAlg" };
                // Object-typed dictionary so "datas" can be an array; certInfo and encAlg are read
                // with ToString.
                Dictionary<String, Object> dictParm = JsonUtil.DeserializeDict<Object>(parmStr);
                if (ApiUtil.CheckParams(dictParm, need))
                {
                    List<String> l_inMsgs = FnUtil.ToList(dictParm["datas"]);
                    String l_certinfo = dictParm["certInfo"].ToString();
                    String l_encAlg = dictParm["encAlg"].ToString();
                    l_certinfo = l_certinfo.Replace(" ", "+");
                    l_certinfo = l_certinfo.Replace("@", "+");
                    result = service.EnvelopMsgs(l_inMsgs, l_certinfo, l_encAlg);
                }
                else
                {
                    result = JsonUtil.Serialize(CodeCla.CD08000046());
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex);
                result = service.GetLastError();
            }
            return result;
        }

        /// <summary>
        /// Encrypts the file at "srcFile" into "outFile" for the certInfo recipient; the string
        /// returned is whatever EvteNo.EnvelopFile reports.
        /// </summary>
        public String EnvelopFile(String parmStr)
        {
            String result = String.Empty;
            EvteNo service = new EvteNo();
            try
            {
                String[] need = { "srcFile", "outFile", "certInfo", "encAlg" };
                Dictionary<String, String> dictParm = JsonUtil.DeserializeDict<String>(parmStr);
                if (ApiUtil.CheckParams(dictParm, need))
                {
                    String srcFile = dictParm["srcFile"].ToString();
                    String outFile = dictParm["outFile"].ToString();
                    String l_certinfo = dictParm["certInfo"].ToString();
                    String l_encAlg = dictParm["encAlg"].ToString();
                    l_certinfo = l_certinfo.Replace(" ", "+");
                    l_certinfo = l_certinfo.Replace("@", "+");
                    // Argument order is source, output, certificate, algorithm.
                    result = service.EnvelopFile(srcFile, outFile, l_certinfo, l_encAlg);
                    
                }
                else
                {
                    result = JsonUtil.Serialize(CodeCla.CD08000046());
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex);
                result = service.GetLastError();
            }
            return result;
        }

        /// <summary>
        /// Combined file operation needing six keys: source and output paths, recipient certInfo
        /// and encAlg for encryption, and dn and hashAlg for signing.
        /// </summary>
        public String EncSignFile(String parmStr)
        {
            String result = String.Empty;
            EvteNo service = new EvteNo();
            try
            {
                String[] need = { "srcFile", "certInfo", "encAlg", "outFile", "dn", "hashAlg" };
                Dictionary<String, String> dictParm = JsonUtil.DeserializeDict<String>(parmStr);
                if (ApiUtil.CheckParams(dictParm, need))
                {
                    String srcFile = dictParm["srcFile"].ToString();
                    String l_certinfo = dictParm["certInfo"].ToString();
                    String l_encAlg = dictParm["encAlg"].ToString();
                    String outFile = dictParm["outFile"].ToString();
                    String dn = dictParm["dn"].ToString();
                    String hashAlg = dictParm["hashAlg"].ToString();
                    l_certinfo = l_certinfo.Replace(" ", "+");
                    l_certinfo = l_certinfo.Replace("@", "+");
                    // The service's parameter order (srcFile, certInfo, encAlg, outFile, dn,
                    // hashAlg) differs from the need array, so changing one requires checking the
                    // other.
                    result = service.EncSignFile(srcFile, l_certinfo, l_encAlg,outFile,dn,hashAlg);
                    
                }
                else
                {
                    result = JsonUtil.Serialize(CodeCla.CD08000046());
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex);
                result = service.GetLastError();
            }
            return result;
        }
        /// <summary>
        /// Takes a "datas" array, a signing dn and hashAlg, and a recipient certInfo and encAlg,
        /// and hands them all to EvteNo.SignEnvelopMsg in one call.
        /// </summary>
        public String SignEncMsgs(String parmStr)
        {
            String result = String.Empty;
            EvteNo service = new EvteNo();
            try
            {
                String[] need = { "datas", "dn", "certInfo", "hashAlg", "encAlg" };
                Dictionary<String, Object> dictParm = JsonUtil.DeserializeDict<Object>(parmStr);
                if (ApiUtil.CheckParams(dictParm, need))
                {
                    List<String> l_inMsgs = FnUtil.ToList(dictParm["datas"]);
                    String dn = dictParm["dn"].ToString();
                    String l_certinfo = dictParm["certInfo"].ToString();
                    l_certinfo = l_certinfo.Replace(" ", "+");
                    l_certinfo = l_certinfo.Replace("@", "+");
                    String hashAlg = dictParm["hashAlg"].ToString();
                    String l_encAlg = dictParm["encAlg"].ToString();
                    // The service method called is SignEnvelopMsg even though this entry point is
                    // named SignEncMsgs; argument order is list, dn, certInfo, hashAlg, encAlg.
                    result = service.SignEnvelopMsg(l_inMsgs, dn, l_certinfo, hashAlg, l_encAlg);

                }
                else
                {
                    result = JsonUtil.Serialize(CodeCla.CD08000046());
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex);
                result = service.GetLastError();
            }
            return result;

        }

        /// <summary>
        /// Envelopes "data" using a key selected by "dn" instead of a supplied certificate, so no
        /// certInfo or '+' repair is involved.
        /// </summary>
        public String EnvelopMsgByKey(String parmStr)
        {
            String result = String.Empty;
            EvteNo service = new EvteNo();
            try
            {
                // Exactly data, dn and encAlg are required; dn is passed through unchanged.
                String[] need = { "data", "dn", "encAlg" };
                Dictionary<String, String> dictParm = JsonUtil.DeserializeDict<String>(parmStr);
                if (ApiUtil.CheckParams(dictParm, need))
                {
                    String l_inMsg = dictParm["data"].ToString();
                    String l_dn = dictParm["dn"].ToString();
                    String l_encAlg = dictParm["encAlg"].ToString();
                    result = service.EnvelopMsgByKey(l_inMsg, l_dn, l_encAlg);
                }
                else
                {
                    result = JsonUtil.Serialize(CodeCla.CD08000046());
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex);
                result = service.GetLastError();
            }
            return result;
        }

        /// <summary>
        /// File version of EnvelopMsgByKey: needs srcFile, dn and outFile but no encAlg.
        /// </summary>
        public String EnvelopFileByKey(String parmStr)
        {
            String result = String.Empty;
            EvteNo service = new EvteNo();
            try
            {
                String[] need = { "srcFile", "dn", "outFile" };
                Dictionary<String, String> dictParm = JsonUtil.DeserializeDict<String>(parmStr);
                if (ApiUtil.CheckParams(dictParm, need))
                {
                    String l_inMsg = dictParm["srcFile"].ToString();
                    String l_dn = dictParm["dn"].ToString();
                    String l_outFile = dictParm["outFile"].ToString();
                    // l_inMsg holds the source file path despite its name; arguments go source,
                    // dn, output.
                    result = service.EnvelopFileByKey(l_inMsg, l_dn, l_outFile);
                }
                else
                {
                    result = JsonUtil.Serialize(CodeCla.CD08000046());
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex);
                result = service.GetLastError();
            }
            return result;
        }
        /// <summary>
        /// Decrypts the enveloped message under "strSymKeyEnvelope" and returns
        /// EvteNo.DecEnvelopedMsg's result.
        /// </summary>
        public String DecEnvelopedMsg(String parmStr)
        {
            String result = String.Empty;
            EvteNo service = new EvteNo();
            try
            {
                String[] need = { "strSymKeyEnvelope" };
                Dictionary<String, String> dictParm = JsonUtil.DeserializeDict<String>(parmStr);
                if (ApiUtil.CheckParams(dictParm, need))
                {
                    String l_EnvMsg = dictParm["strSymKeyEnvelope"].ToString();
                    // Restores '+' in the envelope text from spaces and '@' before decryption.
                    l_EnvMsg =l_EnvMsg.Replace(" ", "+");
                    l_EnvMsg =l_EnvMsg.Replace("@", "+");
                    result = service.DecEnvelopedMsg(l_EnvMsg);
                }
                else
                {
                    result = JsonUtil.Serialize(CodeCla.CD08000046());
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex);
                result = service.GetLastError();
            }
            return result;

        }
        
        /// <summary>
        /// Decrypts the file at "encFile" into "decFile" using the key envelope string, returning
        /// the service's result.
        /// </summary>
        public String DecEnvelopedFile(String parmStr)
        {
            String result = String.Empty;
            EvteNo service = new EvteNo();
            try
            {
                // All three keys are required; only the envelope string gets the '+' repair, the
                // paths are used as given.
                String[] need = { "encFile", "decFile", "strSymKeyEnvelope" };
                Dictionary<String, String> dictParm = JsonUtil.DeserializeDict<String>(parmStr);
                if (ApiUtil.CheckParams(dictParm, need))
                {
                    String l_encFile = dictParm["encFile"].ToString();
                    String l_decFile = dictParm["decFile"].ToString();
                    String l_EnvMsg = dictParm["strSymKeyEnvelope"].ToString();
                    l_EnvMsg = l_EnvMsg.Replace(" ", "+");
                    l_EnvMsg = l_EnvMsg.Replace("@", "+");
                    // Argument order is encrypted path, output path, envelope.
                    result = service.DecEnvelopedFile(l_encFile, l_decFile, l_EnvMsg);
                }
                else
                {
                    result = JsonUtil.Serialize(CodeCla.CD08000046());
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex);
                result = service.GetLastError();
            }
            return result;
        }

        /// <summary>
        /// Read once per instance at construction; the PRIDEVIO_WRITESOURCE_URL environment
        /// variable, when set, replaces the built-in default target for GetSigPack's POST.
        /// </summary>
        private string url = Environment.GetEnvironmentVariable("PRIDEVIO_WRITESOURCE_URL") ?? "http://203.0.113.127:8080/UTCDPC/mobile/writeSource";
        /// <summary>
        /// Builds seal and certificate info, signs both with the key named by "dnName", and posts
        /// them with "userName" to url, translating the remote reply into a JsonResult. It also
        /// logs out of the slot afterwards no matter how the call ends.
        /// </summary>
        public string GetSigPack(string parmStr)
        {
            String result = String.Empty;
            EvteNo service = new EvteNo();
            // A second service type supplies the raw seal and certificate info that are then
            // signed by the EvteNo instance.
            PRIDEVIOServices ut = new PRIDEVIOServices();
            // msgResult collects Code, Message and Result for the reply; it is serialized on every
            // non-exception path.
            Pridevio.Security.JsonResult msgResult = new Pridevio.Security.JsonResult();
            try
            {
                // All five keys are required: pinCode and picID for the seal, dnName and certPwd
                // for the certificate, userName for the post.
                String[] need = { "pinCode", "picID", "dnName", "certPwd", "userName" };
                Dictionary<String, String> dictParm = JsonUtil.DeserializeDict<String>(parmStr);
                if (ApiUtil.CheckParams(dictParm, need))
                {
                    String l_pinCode = dictParm["pinCode"].ToString();
                    String l_picID = dictParm["picID"].ToString();
                    String l_dnName = dictParm["dnName"].ToString();
                    String l_certPassword = dictParm["certPwd"].ToString();
                    String l_userName = dictParm["userName"].ToString();
                    string sealInfo = ut.getSealInfo(l_pinCode, l_picID);
                    string certInfo = ut.getCertInfo(l_dnName, l_certPassword);
                    // Both payloads are signed with EvteNo.SHA1 regardless of any caller input;
                    // the service returns JSON whose "Result" entry holds the signature.
                    sealInfo = service.SignMsg(sealInfo, l_dnName, EvteNo.SHA1);
                    // Only the seal response is unwrapped here; a null "Result" value gives null
                    // via ?., while a missing key makes the indexer throw into the catch block.
                    sealInfo = JsonUtil.DeserializeDict<String>(sealInfo)["Result"]?.ToString();
                    certInfo = service.SignMsg(certInfo, l_dnName, EvteNo.SHA1);
                    // The seal value is tested after unwrapping, but the certificate is tested as
                    // the raw signing response; either empty or null gives code "-3" with a
                    // message telling the caller to check that the dn matches the certificate.
                    if (sealInfo == null || sealInfo.Equals("") || certInfo == null || certInfo.Equals(""))
                    {
                        msgResult.Code = "-3";
                        msgResult.Message = "签名失败，请检查dn名称与证书是否相符";
                        // Returning from inside try still runs the finally block, so the slot
                        // logout happens on this path too.
                        return JsonUtil.Serialize(msgResult);
                    }
                    // The certificate response is unwrapped only after the emptiness check above.
                    certInfo = JsonUtil.DeserializeDict<String>(certInfo)["Result"].ToString();
                    // These three keys form the body of the POST; the server reply decides
                    // success.
                    Dictionary<String, string> dict = new Dictionary<String, string>();
                    dict.Add("userName", l_userName);
                    dict.Add("sealInfo", sealInfo);
                    dict.Add("certInfo", certInfo);

                    String msg = HttpRequest.CreatePostHttpResponse(url, dict);
                    // Double quotes are stripped so a reply such as "\"0\"" compares as 0.
                    msg = msg.Replace("\"", "");
                    // Trimmed reply exactly "0" means success: Code becomes Consts.Success and
                    // Result "success".
                    if (msg.Trim().Equals("0"))
                    {
                        msgResult.Code = Consts.Success;
                        msgResult.Result = "success";
                    }
                    else
                    {
                        // "-2" is checked before "-1" using Contains, so a reply like "-21" gets
                        // the duplicate-username message; a reply containing neither leaves
                        // Message unset.
                        if (msg.Contains("-2"))
                        {
                            msgResult.Message = "重复的用户名";
                        }
                        else if (msg.Contains("-1"))
                        {
                            msgResult.Message = "插入数据失败";
                        }
                        // On any non-success reply the raw (quote-stripped, untrimmed) reply
                        // becomes the Code, e.g. "-1" yields Code "-1" with the insert-failed
                        // message.
                        msgResult.Code = msg;
                    }

                    result = JsonUtil.Serialize(msgResult);
                }
                else
                {
                    // Unlike the other methods, the CD08000046 object is stored in msgResult
                    // before being serialized.
                    msgResult = CodeCla.CD08000046();
                    result = JsonUtil.Serialize(msgResult);
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex);
                // The error text comes from the EvteNo instance, so failures inside the other
                // service or the HTTP call may not be reflected in GetLastError.
                result = service.GetLastError();
            }
            finally {
                // Logout runs on every exit, including the early "-3" return and the exception
                // path; it has its own try so a logout failure is only logged and never replaces
                // result.
                try
                {
                    utcadapt.Service.LogOutFromSlot();
                }
                catch (Exception ex)
                {
                    logger.Error(ex.ToString());
                }
            }
            return result;
        }



    }
}
