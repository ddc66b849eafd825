/*
 * Thin wrappers over Newtonsoft.Json with default settings. Nested values deserialized into object
 * come back as JObject or JArray, and the text "null" yields null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Pridevio.Utils
{
    /// <summary>
    /// JSON 序列化工具
    /// </summary>
    public class JsonUtil
    {
        public static string Serialize(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        public static T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// 数组值保留为 JSON 数组，由 FnUtil.ToList 转为列表
        /// </summary>
        public static Dictionary<string, T> DeserializeDict<T>(string json)
        {
            return JsonConvert.DeserializeObject<Dictionary<string, T>>(json);
        }
    }
}
