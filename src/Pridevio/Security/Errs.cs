/*
 * Groups constant error texts, such as the CertEmpty line Sig logs, with numeric error codes whose
 * Description attributes hold each code's Chinese text.
 */
using System.ComponentModel;

namespace Pridevio.Security
{
    class Errs
    {
        internal class ErrMsg
        {
            public const string CertEmpty = "没有获取到证书";
            public const string AsymEmpty = "没有获取到密钥对";

            public const string ParamInvalidFmt = "接口参数格式不正确";
        }

        /// <summary>
        /// Values are grouped by range: 4000xx for general failures, 40003x for message encryption,
        /// decryption, signing and verification, and 40004x for the matching file operations plus
        /// the type and existence checks; Sig passes these to ReturnUtil.Error.
        /// </summary>
        internal enum ErrCode
        {
            [Description("异常")]
            Exp = 400000,
            [Description("执行出错")]
            RunErr = 400001,

            [Description("未经许可的访问")]
            LicenseErr = 400003,

            [Description("消息加密失败")]
            EncMsgFail = 400030,
            [Description("消息解密失败")]
            DecMsgFail = 400031,
            [Description("消息签名失败")]
            SigMsgFail = 400032,
            [Description("验证消息签名失败")]
            VfySigMsgFail = 400033,
            [Description("文件加密失败")]
            EncFileFail = 400040,
            [Description("文件解密失败")]
            DecFileFail = 400041,
            [Description("文件签名失败")]
            SigFileFail = 400042,
            [Description("验证文件签名失败")]
            VfySigFileFail = 400043,
            [Description("验证文件失败，既不是加密文件也不是签名文件")]
            NotSigEncFile = 400044,
            [Description("文件不存在")]
            FileNotFound = 400045,
        }
    }
}
