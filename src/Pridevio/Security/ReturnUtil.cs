using System;
using System.ComponentModel;
using System.Reflection;
using Pridevio.Utils;

namespace Pridevio.Security
{
    /// <summary>
    /// 返回数据
    /// </summary>
    class ReturnUtil
    {
        /// <summary>
        /// 返回成功
        /// </summary>
        /// <param name="data">返回的数据</param>
        /// <param name="desc">描述</param>
        /// <returns></returns>
        public static ERet Success(object data, string desc = "Success")
        {
            return new ERet() { Code = Consts.Success, Message = desc, Result = data };
        }

        /// <summary>
        /// 返回成功
        /// </summary>
        /// <param name="data">返回的数据</param>
        /// <param name="desc">描述</param>
        /// <returns></returns>
        public static string SuccessJson(object data, string desc = "Success")
        {
            return JsonUtil.Serialize(new ERet() { Code = Consts.Success, Message = desc, Result = data });
        }
        /// <summary>
        /// 失败
        /// </summary>
        /// <param name="value">错误枚举</param>
        /// <param name="desc">描述</param>
        /// <returns></returns>
        public static ERet Error(Errs.ErrCode value, string desc = null)
        {
            // A non-empty desc overrides the enum description.
            ERet ret = new ERet() { Message = desc };

            if (string.IsNullOrEmpty(desc))
            {
                // value must be a defined member. Its first custom attribute must be a
                // DescriptionAttribute, or reading Description throws.
                FieldInfo fi = value.GetType().GetField(value.ToString());
                object[] att = fi.GetCustomAttributes(false);
                if (att != null && att.Length > 0)
                    ret.Message = (att[0] as DescriptionAttribute).Description;
            }
            // The code is "0x" plus the decimal value, not hex: 1001 becomes "0x1001".
            ret.Code = $"0x{(int)value}";
            return ret;
        }
        /// <summary>
        /// 失败
        /// </summary>
        /// <param name="value">错误枚举</param>
        /// <param name="desc">描述</param>
        /// <returns></returns>
        public static string ErrorJson(Errs.ErrCode value, string desc = null)
        {
            return JsonUtil.Serialize(Error(value, desc));
        }

        /// <summary>
        /// 错误 异常
        /// </summary>
        /// <param name="ex">异常</param>
        /// <returns></returns>
        public static ERet Exception(Exception ex)
        {
            // Every exception maps to the fixed code "0x400000", carrying only its message.
            return new ERet() { Message = ex.Message, Code = $"0x{(int)Errs.ErrCode.Exp}" };
        }
    }
}
