/*
 * Hosts the agent's local HTTP API in-process with OWIN. Start picks a free loopback port and
 * publishes the base URL in the LANDEDEX_API_URL process variable and on the shared build context.
 * It then starts Web API with ConfigureApiServer as the setup callback. Controllers come from the
 * Autofac scope given to the constructor, and Dispose stops the host.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Web.Http;
using Autofac;
using Autofac.Integration.WebApi;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Owin;

namespace Landedex.BuildAgent
{
    public class ApiServer : IApiServer, IDisposable
    {
        private ILifetimeScope container;
        private IDisposable owinServer;
        private IBuildContext context;

        public ApiServer(ILifetimeScope container, IBuildContext context)
        {
            this.container = container;
            this.context = context;
        }

        public void Start()
        {
            Trace.TraceInformation("ApiServer.Start()");

            StartOwinHost();
        }

        private void StartOwinHost()
        {
            Trace.TraceInformation("Start OWIN Web API host");

            var port = GetAvailableTcpPort();
            var url = string.Format(@"http://localhost:{0}/", port);

            // Set on the current process, so child processes started later inherit it.
            Environment.SetEnvironmentVariable("LANDEDEX_API_URL", url);
            context.BuildAgentApiUrl = url;

            owinServer = WebApp.Start(url, ConfigureApiServer);

            Trace.TraceInformation("OWIN Web API host started at {0}", url);
        }

        public void ConfigureApiServer(IAppBuilder appBuilder)
        {
            var dependencyResolver = new AutofacWebApiDependencyResolver(container);

            var httpConfiguration = new System.Web.Http.HttpConfiguration
            {
                DependencyResolver = dependencyResolver
            };

            httpConfiguration.Filters.Add(new ApiExceptionFilter());

            // Responses use camelCase property names.
            httpConfiguration.Formatters.JsonFormatter.SerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            httpConfiguration.Formatters.JsonFormatter.UseDataContractJsonSerializer = false;

            // Attribute-routed controllers are registered first; other controllers fall back to
            // api/{controller}/{id} with id optional.
            httpConfiguration.MapHttpAttributeRoutes();

            httpConfiguration.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = System.Web.Http.RouteParameter.Optional }
                );

            appBuilder.UseWebApi(httpConfiguration);
        }

        private int GetAvailableTcpPort()
        {
            Trace.TraceInformation("Get available TCP port");

            // Port 0 lets the OS pick a free port; the listener is stopped at once and only the
            // number is kept for WebApp.Start.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            // Null when Start was never called or failed before WebApp.Start returned.
            if (owinServer != null)
            {
                owinServer.Dispose();
            }
        }
    }
}
