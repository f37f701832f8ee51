/*
 * Hosts a self-contained Web API on a free loopback port, with controllers resolved from the
 * Autofac scope given to the constructor. Start publishes the URL in a process environment
 * variable before serving, and Dispose stops the server.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Web.Http;
using Autofac;
using Autofac.Integration.WebApi;
using Microsoft.Owin.Hosting;
using Owin;

namespace Landedex.DeploymentAgent
{
    public class ApiServer : IApiServer, IDisposable
    {
        private ILifetimeScope container;
        private IDisposable server;

        public ApiServer(ILifetimeScope container)
        {
            this.container = container;
        }

        public void Start()
        {
            Trace.TraceInformation(nameof(ApiServer) + ".Start()");

            // Binding to port 0 lets the OS pick a free port, which is then released and reused
            // for the web app.
            var port = GetAvailableTcpPort();
            var url = $"http://localhost:{port}/";

            Trace.TraceInformation("Agent API URL: {0}", url);

            // Process-level, so child processes started afterwards inherit the API URL.
            Environment.SetEnvironmentVariable("LANDEDEX_AGENT_API_URL", url, EnvironmentVariableTarget.Process);

            server = WebApp.Start(url, ConfigureApiServer);
        }

        public void ConfigureApiServer(IAppBuilder appBuilder)
        {
            var resolver = new AutofacWebApiDependencyResolver(container);
            var config = new System.Web.Http.HttpConfiguration();

            config.DependencyResolver = resolver;

            // Enables routes declared with Route attributes, such as the run-once endpoint,
            // alongside the conventional route below.
            config.MapHttpAttributeRoutes();

            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = System.Web.Http.RouteParameter.Optional }
            );

            appBuilder.UseWebApi(config);
        }

        private int GetAvailableTcpPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();

            return port;
        }

        public void Dispose()
        {
            // The server is null if Start was never called.
            if (server != null)
            {
                server.Dispose();
            }
        }
    }
}
