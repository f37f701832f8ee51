/*
 * Checks that GitHubApi asks an enterprise server about a user token using the OAuth app's own
 * credentials. A local listener returns one canned JSON reply, and the test checks both the
 * request the listener recorded and the values parsed from that reply.
 */
using System;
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
            using var server = new LocalHttpListener();
            var served = server.Answer(200, "{\"id\":1,\"scopes\":[\"repo\",\"admin:repo_hook\"],\"created_at\":\"2021-03-04T05:06:07Z\",\"user\":{\"login\":\"octocat\",\"id\":583231}}");

            // As GitHubEnterpriseService builds it: the server URL plus "/api/v3/".
            var api = new GitHubApi("user-token", baseUrl: server.Url + "api/v3/", skipSslCheck: false);
            var details = await api.GetAuthorizationDetails("client-1", "secret-1");
            var request = await served;

            Assert.Equal("POST", request.Method);
            Assert.Equal("/api/v3/applications/client-1/token", request.Path);
            // The HTTP Basic scheme carries base64 of "client-1:secret-1", while the user token
            // travels in the JSON body instead of a header.
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("client-1:secret-1")), request.Authorization);
            Assert.Equal("user-token", JObject.Parse(request.Body).Value<string>("access_token"));

            Assert.True(details.Enabled);
            Assert.Equal("octocat", details.UserName);
            Assert.Equal(new[] { "repo", "admin:repo_hook" }, details.Scopes);
            // created_at ends in Z, so it must parse to a timestamp with an offset of zero.
            Assert.Equal(new DateTimeOffset(2021, 3, 4, 5, 6, 7, TimeSpan.Zero), details.Timestamp);
        }
    }
}
