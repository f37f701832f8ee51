using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Landedex.Server.Tests
{
    /// <summary>
    /// An HTTP listener on a free localhost port that answers a request and tells what it was sent.
    /// </summary>
    public sealed class LocalHttpListener : IDisposable
    {
        readonly HttpListener listener = new HttpListener();

        public LocalHttpListener()
        {
            Url = $"http://localhost:{LocalServers.FreePort()}/";
            listener.Prefixes.Add(Url);
            listener.Start();
        }

        /// <summary>http://localhost:{port}/</summary>
        public string Url { get; }

        /// <summary>Answers the next request with the status and, when given, the JSON body.</summary>
        public async Task<Request> Answer(int status, string json = null)
        {
            var context = await listener.GetContextAsync();
            string body;
            using (var reader = new StreamReader(context.Request.InputStream))
                body = await reader.ReadToEndAsync();
            context.Response.StatusCode = status;
            if (json != null)
            {
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(json));
            }
            context.Response.Close();
            return new Request(context.Request.HttpMethod, context.Request.RawUrl, context.Request.Url.AbsolutePath, context.Request.Headers["Authorization"], body);
        }

        public void Dispose()
        {
            listener.Close();
        }

        public record Request(string Method, string RawUrl, string Path, string Authorization, string Body);
    }
}
