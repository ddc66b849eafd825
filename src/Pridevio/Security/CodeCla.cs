/*
 * Static helpers that turn a JsonResult into a fixed error: each writes a hex code string and a
 * two-part Chinese message, the failure then a CRLF and a hint, and returns the same instance it
 * was given so a call can sit inside a return statement. CD0x04000019 also prefixes caller text,
 * and CD08000046 builds a fresh JsonResult instead of filling one.
 */
namespace Pridevio.Security
{
    class CodeCla
    {
        #region 共用错误码 04000000-04000999
        /// <summary>
        /// Mutates r in place; a null r throws NullReferenceException on the first assignment, as
        /// in every helper here that takes r.
        /// </summary>
        internal static JsonResult CD0x04000000(JsonResult r)
        {
            r.Code = "0x04000000";
            r.Message = "未知异常" + "\r\n请点击“更多帮助”查找解决方法";
            return r;
        }

        //内部接口传参类错误码  0x04000001到0x040000019
        internal static JsonResult CD0x04000019(string str, JsonResult r)
        {
            // str is concatenated directly ahead of the message, so a null str just yields the
            // message with no prefix; e.g. "a.pdf" gives "a.pdf:签名失败" followed by the CRLF and
            // hint.
            r.Code = "0x04000019";
            r.Message = str + ":签名失败" + "\r\n请检查文件是否损坏";
            return r;
        }

        #endregion


        #region secxCrypt错误码  0x04000020到0x04000050
        /// <summary>
        /// secx组件型错误码
        /// </summary>
        internal static JsonResult CD0x04000020(JsonResult r)
        {
            r.Code = "0x04000020";
            r.Message = "csp选择失败" + "\r\n请确认csp名称";
            return r;
        }
        internal static JsonResult CD0x04000021(JsonResult r)
        {
            r.Code = "0x04000021";
            r.Message = "设置算法失败" + "\r\n请确认是否有次算法";
            return r;
        }
        internal static JsonResult CD0x04000022(JsonResult r)
        {
            r.Code = "0x04000022";
            r.Message = "选择证书失败" + "\r\n请重试";
            return r;
        }
        internal static JsonResult CD0x04000023(JsonResult r)
        {
            r.Code = "0x04000023";
            r.Message = "文件分离式验签失败" + "\r\n请确认文件是否损坏或异常文件";
            return r;
        }
        internal static JsonResult CD0x04000024(JsonResult r)
        {
            r.Code = "0x04000024";
            r.Message = "消息验签失败" + "\r\n请确认消息数据是否被篡改";
            return r;
        }
        internal static JsonResult CD0x04000025(JsonResult r)
        {
            r.Code = "0x04000025";
            r.Message = "分离式消息验签失败" + "\r\n请确认消息数据是否被篡改";
            return r;
        }
        internal static JsonResult CD0x04000026(JsonResult r)
        {
            r.Code = "0x04000026";
            r.Message = "设置加密证书失败" + "\r\n请确认公钥证书是否为正确的证书";
            return r;
        }
        internal static JsonResult CD0x04000027(JsonResult r)
        {
            r.Code = "0x04000027";
            r.Message = "加密文件失败" + "\r\n请到帮助平台获取解决方法";
            return r;
        }
        internal static JsonResult CD0x04000028(JsonResult r)
        {
            r.Code = "0x04000028";
            r.Message = "签名文件失败" + "\r\n请确认文件是否被篡改";
            return r;
        }
        internal static JsonResult CD0x04000029(JsonResult r)
        {
            r.Code = "0x04000029";
            r.Message = "签名值为空" + "\r\n请尝试重新签名";
            return r;
        }
        #endregion

        /// <summary>
        /// Takes no argument and returns a new object on each call, so callers need no JsonResult
        /// to start from.
        /// </summary>
        internal static JsonResult CD08000046()
        {
            return new JsonResult()
            {
                Code = "0x08000046",
                Message = "无效的参数" + "\r\n确认参数是否有空"
            };
        }
    }
}
