// Stand-in for Microsoft.Owin.Hosting (WebApp.Start) with Microsoft.Owin.Host.HttpListener, which are
// not served here. A small self-host: HttpListener takes each request on the URL and hands it to the
// HttpMessageHandler that the startup put in the pipeline (UseWebApi puts Web API's own HttpServer).
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Owin;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        public static IDisposable Start(string url, Action<IAppBuilder> startup)
        {
            var app = new AppBuilder();
            startup(app);
            if (app.Handler == null)
            {
                throw new InvalidOperationException("The startup put no handler in the pipeline.");
            }
            return new ListenerServer(url, app.Handler);
        }

        private class AppBuilder : IAppBuilder
        {
            public HttpMessageHandler Handler;

            public IAppBuilder Use(object middleware, params object[] args)
            {
                // Each call replaces the handler and ignores args, so only the last Use survives
                // and only a message handler is accepted. Katana's AppBuilder chains every
                // middleware in order and also takes delegates and middleware types.
                Handler = middleware as HttpMessageHandler;
                if (Handler == null)
                {
                    throw new NotSupportedException("Only an HttpMessageHandler can be used as middleware.");
                }
                return this;
            }
        }

        private class ListenerServer : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            private readonly HttpMessageInvoker invoker;

            public ListenerServer(string url, HttpMessageHandler handler)
            {
                invoker = new HttpMessageInvoker(handler);
                listener.Prefixes.Add(url);
                listener.Start();
                Task.Run(AcceptLoop);
            }

            private async Task AcceptLoop()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception) when (!listener.IsListening)
                    {
                        return;
                    }
                    catch (HttpListenerException)
                    {
                        continue;
                    }
                    var _ = Task.Run(() => Serve(context));
                }
            }

            private async Task Serve(HttpListenerContext context)
            {
                var response = context.Response;
                try
                {
                    using (var request = ToRequestMessage(context.Request))
                    using (var reply = await invoker.SendAsync(request, CancellationToken.None))
                    {
                        response.StatusCode = (int)reply.StatusCode;
                        response.StatusDescription = reply.ReasonPhrase ?? reply.StatusCode.ToString();
                        foreach (var header in reply.Headers.Where(h => h.Key != "Transfer-Encoding"))
                        {
                            response.Headers.Add(header.Key, string.Join(",", header.Value));
                        }
                        response.ContentLength64 = 0;
                        if (reply.Content != null)
                        {
                            var body = await reply.Content.ReadAsByteArrayAsync();
                            foreach (var header in reply.Content.Headers.Where(h => h.Key != "Content-Length"))
                            {
                                response.Headers.Add(header.Key, string.Join(",", header.Value));
                            }
                            response.ContentLength64 = body.Length;
                            await response.OutputStream.WriteAsync(body, 0, body.Length);
                        }
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        response.StatusCode = (int)HttpStatusCode.InternalServerError;
                    }
                    catch (InvalidOperationException)
                    {
                        // Headers already went out; the client sees a cut-off response.
                    }
                    System.Diagnostics.Trace.TraceError("Request {0} failed: {1}", context.Request.Url, ex);
                }
                finally
                {
                    response.Close();
                }
            }

            private static HttpRequestMessage ToRequestMessage(HttpListenerRequest source)
            {
                var request = new HttpRequestMessage(new HttpMethod(source.HttpMethod), source.Url);
                if (source.HasEntityBody)
                {
                    request.Content = new StreamContent(source.InputStream);
                }
                foreach (string name in source.Headers)
                {
                    var value = source.Headers[name];
                    if (!request.Headers.TryAddWithoutValidation(name, value) && request.Content != null)
                    {
                        request.Content.Headers.TryAddWithoutValidation(name, value);
                    }
                }
                return request;
            }

            public void Dispose()
            {
                listener.Close();
                invoker.Dispose();
            }
        }
    }
}
