/*
 * Posts a form through one HttpClient shared by all calls, blocking on the async calls, and
 * returns the body as text.
 */
using System.Collections.Generic;
using System.Net.Http;

namespace Pridevio.Utils
{
    /// <summary>
    /// HTTP 请求工具
    /// </summary>
    public class HttpRequest
    {
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// 以 application/x-www-form-urlencoded 表单 POST，返回响应内容
        /// </summary>
        public static string CreatePostHttpResponse(string url, Dictionary<string, string> form)
        {
            // The status code is not checked, so an error response still returns its body;
            // connection failures throw.
            using (HttpResponseMessage response = client.PostAsync(url, new FormUrlEncodedContent(form)).GetAwaiter().GetResult())
            {
                return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
        }
    }
}
