/*
 * One shared instance behind a private constructor. Error writes the local time, "ERROR" and the
 * message's text to standard error; a null message leaves the text empty.
 */
using System;

namespace Pridevio.Utils.NLog
{
    /// <summary>
    /// 日志：带时间的行写到标准错误
    /// </summary>
    public class NLogger
    {
        private static readonly NLogger instance = new NLogger();

        private NLogger()
        {
        }

        public static NLogger GetInstance()
        {
            return instance;
        }

        public void Error(object msg)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ERROR " + msg);
        }
    }
}
