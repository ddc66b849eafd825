// Stand-in for the platform's writeSource server, which GetSigPack posts userName, sealInfo and certInfo to.
// It keeps the records in memory and answers "-1" (a field missing or empty), "-2" (userName already held) or "0".
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace Stubs
{
    public class WriteSourceServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        /// <summary>userName → the form that was posted</summary>
        public readonly ConcurrentDictionary<string, NameValueCollection> Records = new ConcurrentDictionary<string, NameValueCollection>();

        public WriteSourceServer(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Answer(NameValueCollection form)
        {
            foreach (string field in new[] { "userName", "sealInfo", "certInfo" })
            {
                if (string.IsNullOrEmpty(form[field]))
                {
                    return "-1";
                }
            }
            return Records.TryAdd(form["userName"], form) ? "0" : "-2";
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                string body;
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                NameValueCollection form = HttpUtility.ParseQueryString(body);
                string answer = Answer(form);
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath
                    + " userName=" + form["userName"] + " -> " + answer);
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
