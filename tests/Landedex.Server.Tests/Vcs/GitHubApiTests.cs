using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Landedex.Vcs.GitHub;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Landedex.Server.Tests.Vcs
{
    public class GitHubApiTests
    {
        [Fact]
        public async Task AuthorizationDetailsAreAskedWithTheAppCredentialsOnTheEnterpriseServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();

            string method = null, path = null, authorization = null, body = null;
            var serve = Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                method = context.Request.HttpMethod;
                path = context.Request.Url.AbsolutePath;
                authorization = context.Request.Headers["Authorization"];
                using (var reader = new StreamReader(context.Request.InputStream))
                    body = await reader.ReadToEndAsync();

                var reply = Encoding.UTF8.GetBytes("{\"id\":1,\"scopes\":[\"repo\",\"admin:repo_hook\"],\"created_at\":\"2021-03-04T05:06:07Z\",\"user\":{\"login\":\"octocat\",\"id\":583231}}");
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.OutputStream.WriteAsync(reply);
                context.Response.Close();
            });

            // As GitHubEnterpriseService builds it: the server URL plus "/api/v3/".
            var api = new GitHubApi("user-token", baseUrl: $"http://localhost:{port}/api/v3/", skipSslCheck: false);
            var details = await api.GetAuthorizationDetails("client-1", "secret-1");
            await serve;

            Assert.Equal("POST", method);
            Assert.Equal("/api/v3/applications/client-1/token", path);
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("client-1:secret-1")), authorization);
            Assert.Equal("user-token", JObject.Parse(body).Value<string>("access_token"));

            Assert.True(details.Enabled);
            Assert.Equal("octocat", details.UserName);
            Assert.Equal(new[] { "repo", "admin:repo_hook" }, details.Scopes);
            Assert.Equal(new DateTimeOffset(2021, 3, 4, 5, 6, 7, TimeSpan.Zero), details.Timestamp);
        }
    }
}
