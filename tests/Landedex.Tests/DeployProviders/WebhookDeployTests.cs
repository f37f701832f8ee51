/*
 * Deploys through the webhook provider and checks the request the local endpoints logged and the
 * JSON body they stored. It also checks the exact messages for two bad settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Landedex.Deploy;
using Landedex.Deploy.Webhook;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Landedex.Tests.DeployProviders
{
    public class WebhookDeployTests
    {
        [Fact]
        public async Task PostsTheDeploymentAsJson()
        {
            DeployTest.StartEndpoints();
            var context = DeployTest.Context(("site.zip", ArtifactType.Zip, DeployTest.Text("z")));
            context.EnvironmentVariables["Target_Env"] = "staging";
            // A unique hook path lets the test find its own line in the request log shared by all
            // tests.
            var url = DeployTest.EndpointsUrl + "hooks/deploy-" + Guid.NewGuid().ToString("N");

            var output = await DeployTest.Deploy(new Module(), "webhook", context, new Dictionary<string, string> { ["url"] = url, ["authorization"] = "Bearer token1" });

            Assert.Contains($"Calling webhook {url}...OK", output);
            var line = DeployTest.RequestsLog().Split('\n').Single(l => l.Contains(url.Substring(DeployTest.EndpointsUrl.Length - 1)));
            Assert.Contains("Bearer token1 201", line);
            // Bodies are found by content: the variable was set as Target_Env but is expected in
            // the body as target_env.
            var json = Directory.GetFiles(Path.Combine(DeployTest.EndpointsRoot, "webhook")).Select(f => JObject.Parse(File.ReadAllText(f))).Single(j => (string)j["environment_variables"]?["target_env"] == "staging");
            Assert.Equal("demo", (string)json["project_name"]);
            // ArtifactType.Zip is expected as lowercase "zip", while fileName stays camel case
            // beside the snake_case project_name.
            Assert.Equal("zip", (string)json["artifacts"][0]["type"]);
            Assert.Equal("site.zip", (string)json["artifacts"][0]["fileName"]);
        }

        [Fact]
        public async Task AuthorizationWithoutSchemeFails()
        {
            // An authorization value with no space between scheme and parameter is rejected, and
            // the message carries the webhook URL.
            var ex = await Assert.ThrowsAsync<Exception>(() => DeployTest.Deploy(new Module(), "webhook", DeployTest.Context(), new Dictionary<string, string> { ["url"] = DeployTest.EndpointsUrl, ["authorization"] = "token1" }));
            Assert.Equal($"Error calling webhook {DeployTest.EndpointsUrl}: Authorization header must be in the form \"Scheme parameter\"", ex.Message);
        }

        [Fact]
        public async Task MissingUrlFails()
        {
            // An empty settings dictionary fails on the url check with a message naming the
            // setting.
            var ex = await Assert.ThrowsAsync<Exception>(() => DeployTest.Deploy(new Module(), "webhook", DeployTest.Context(), new Dictionary<string, string>()));
            Assert.Equal("\"url\" setting is required.", ex.Message);
        }
    }
}
