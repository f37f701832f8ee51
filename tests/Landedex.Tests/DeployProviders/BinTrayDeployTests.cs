/*
 * Deploys artifacts through the BinTray provider against the shared local endpoints and checks the
 * console output, the stored file and the logged request. Each test calls StartEndpoints first,
 * because DeployTest starts the server lazily.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Landedex.Deploy;
using Landedex.Deploy.BinTray.IoC;
using Xunit;

namespace Landedex.Tests.DeployProviders
{
    public class BinTrayDeployTests
    {
        /// <summary>
        /// The package name varies per test, giving each test its own path in the shared store;
        /// api_url sends requests to the local endpoints.
        /// </summary>
        private static Dictionary<string, string> Settings(string package)
        {
            return new Dictionary<string, string>
            {
                ["username"] = "ci", ["api_key"] = "key1", ["subject"] = "acme", ["repo"] = "tools", ["package"] = package,
                ["publish"] = "true", ["explode"] = "true", ["api_url"] = DeployTest.EndpointsUrl
            };
        }

        [Fact]
        public async Task UploadsToSubjectRepoPackageBuildVersion()
        {
            DeployTest.StartEndpoints();
            var context = DeployTest.Context(("app.zip", ArtifactType.Zip, DeployTest.Text("zip-bytes")));

            var output = await DeployTest.Deploy(new ProvidersModule(), "BinTray", context, Settings("cli"));

            // The target path is subject/repo/package, then the context's BuildVersion 1.2.3, then
            // the file name.
            Assert.Contains("Uploading \"app.zip\" to BinTray as acme/tools/cli/1.2.3/app.zip...OK", output);
            Assert.Equal("zip-bytes", File.ReadAllText(Path.Combine(DeployTest.EndpointsRoot, "bintray/acme/tools/cli/1.2.3/app.zip")));
            // The true publish and explode settings appear as 1 in the query, and override as 0;
            // the Basic header is the one expected for username ci and api key key1.
            Assert.Contains("PUT /content/acme/tools/cli/1.2.3/app.zip?publish=1&override=0&explode=1 Basic Y2k6a2V5MQ== 201", DeployTest.RequestsLog());
        }

        [Fact]
        public async Task ServerRefusalFailsWithItsMessage()
        {
            DeployTest.StartEndpoints();
            var context = DeployTest.Context(("app.txt", ArtifactType.File, DeployTest.Text("v1")));
            // The first upload to this path succeeds, so the repeat below meets a 409 whose
            // message the provider must pass on.
            await DeployTest.Deploy(new ProvidersModule(), "BinTray", context, Settings("again"));

            var ex = await Assert.ThrowsAsync<Exception>(() => DeployTest.Deploy(new ProvidersModule(), "BinTray", context, Settings("again")));
            Assert.StartsWith("Error uploading artifact to BinTray (409 status): Unable to upload files", ex.Message);
        }
    }
}
