// The HttpListener plumbing the stand-in servers in stubs/ share; each of their projects compiles
// this file. It listens on the prefix given, reads each call's body and hands the call to the
// stand-in's Receive, one call at a time under the lock of Requests, and writes the answers; a call
// that Receive cannot take (it throws) gets 400, and later calls are answered as before.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.Stubs
{
    public abstract class StandInServer<TRequest> : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        /// <summary>
        /// Every call received, in order, as the stand-in keeps it.
        /// </summary>
        public List<TRequest> Requests { get; } = new List<TRequest>();

        protected StandInServer(string prefix)
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(Listen);
        }

        /// <summary>
        /// Prints the line that says the stand-in listens, then runs until Enter, or until killed when
        /// there is no console (started in the background).
        /// </summary>
        protected static void Run(IDisposable server, string listening)
        {
            using (server)
            {
                Console.WriteLine(listening);
                if (Console.ReadLine() == null)
                    Thread.Sleep(Timeout.Infinite);
            }
        }

        private async Task Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }

                var body = new MemoryStream();
                await context.Request.InputStream.CopyToAsync(body);
                body.Position = 0;
                lock (Requests)
                {
                    try
                    {
                        Receive(context, body);
                    }
                    catch (Exception)
                    {
                        context.Response.StatusCode = 400;
                        context.Response.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Keeps, prints and answers one call, whose body has been read.
        /// </summary>
        protected abstract void Receive(HttpListenerContext context, MemoryStream body);

        /// <summary>
        /// Prints "METHOD path?query" of a call and returns it.
        /// </summary>
        protected static string Print(HttpListenerRequest request)
        {
            var call = request.HttpMethod + " " + request.Url.PathAndQuery;
            Console.WriteLine(call);
            return call;
        }

        protected static void Reply(HttpListenerResponse response, int status, JsonNode json)
        {
            Reply(response, status, "application/json", json.ToJsonString());
        }

        protected static void Reply(HttpListenerResponse response, int status, string contentType, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = contentType;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
