/*
 * Fakes the build agent API on a free loopback port for tests that run real clients against it.
 * The constructor starts a background loop that handles one request at a time. Tests read Received
 * and Headers afterward, in arrival order.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Landedex.Tests
{
    /// <summary>
    /// A local HttpListener standing for the build agent API: records "METHOD /path body" and the headers per request
    /// and answers POST api/artifacts with an upload to its own /upload.
    /// </summary>
    public sealed class AgentApiListener : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly ConcurrentQueue<string> Received = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<WebHeaderCollection> Headers = new ConcurrentQueue<WebHeaderCollection>();
        public readonly string Url;
        /// <summary>
        /// Read on every POST api/artifacts, so a test may change it after the listener has
        /// started.
        /// </summary>
        public string StorageType = "FileSystem";

        public AgentApiListener()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Url = $"http://localhost:{((IPEndPoint)l.LocalEndpoint).Port}/";
            l.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                var path = ctx.Request.Url.AbsolutePath;
                Headers.Enqueue((WebHeaderCollection)ctx.Request.Headers);
                // The body is read to the end even when it is empty, which leaves a trailing
                // space, as in "GET /file.txt ".
                Received.Enqueue($"{ctx.Request.HttpMethod} {path} {new StreamReader(ctx.Request.InputStream).ReadToEnd()}");
                var answer = path == "/api/artifacts" && ctx.Request.HttpMethod == "POST" ? $"{{\"uploadUrl\":\"{Url}upload\",\"storageType\":\"{StorageType}\"}}"
                    : path == "/file.txt" ? "file content" : "";
                var bytes = Encoding.UTF8.GetBytes(answer);
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
