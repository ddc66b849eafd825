/*
 * A null dictionary fails the check. Each key in need must be present with a value whose ToString
 * is non-empty, so {"a":""} fails for need ["a"], while an empty need passes.
 */
using System.Collections.Generic;

namespace Pridevio.Utils
{
    /// <summary>
    /// 接口参数工具
    /// </summary>
    public class ApiUtil
    {
        /// <summary>
        /// 所需参数都存在且非空时返回 true
        /// </summary>
        public static bool CheckParams<T>(Dictionary<string, T> dict, string[] need)
        {
            if (dict == null)
            {
                return false;
            }
            foreach (string key in need)
            {
                T value;
                if (!dict.TryGetValue(key, out value) || value == null || string.IsNullOrEmpty(value.ToString()))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
