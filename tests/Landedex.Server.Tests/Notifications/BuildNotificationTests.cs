using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Autofac;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Landedex.Server.Tests.Notifications
{
    public class BuildNotificationTests
    {
        [Fact]
        public async Task FailedBuildIsPostedToTheHipChatRoomOfTheServerUrl()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();

            var received = listener.GetContextAsync().ContinueWith(async t =>
            {
                var context = t.Result;
                string body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                context.Response.StatusCode = 204;
                context.Response.Close();
                return (context.Request.Url.AbsolutePath, context.Request.Headers["Authorization"], JObject.Parse(body));
            }).Unwrap();

            // As Services.Module registers them; the build service resolves the provider by its key.
            var builder = new ContainerBuilder();
            builder.RegisterType<TemplateService>().As<ITemplateService>();
            builder.RegisterType<HipChatBuildNotificationService>().Keyed<IBuildNotificationService>("HipChat");
            using var container = builder.Build();

            var settings = new HipChatNotificationSettings
            {
                ServerUrl = $"http://localhost:{port}/",
                AuthToken = new SecurableValue { Value = "room-token" },
                Room = "Build Room",
                OnBuildFailure = true
            };
            var data = new BuildNotificationTemplateData { Status = "failed", Failed = true, ProjectName = "calc", BuildVersion = "1.0.7", BuildUrl = "http://ci/build/7" };
            await container.ResolveKeyed<IBuildNotificationService>("HipChat").SendNotification(new Account(), settings, data);

            var (path, authorization, message) = await received;
            Assert.Equal("/v2/room/Build%20Room/notification", path);
            Assert.Equal("Bearer room-token", authorization);
            Assert.Equal("red", message.Value<string>("color"));
            Assert.StartsWith("<a href=\"http://ci/build/7\">Build calc 1.0.7 failed</a>", message.Value<string>("message"));
        }
    }
}
