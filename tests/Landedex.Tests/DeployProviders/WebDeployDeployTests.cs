using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Landedex.Deploy;
using Landedex.Deploy.WebDeploy.IoC;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Landedex.Tests.DeployProviders
{
    public class WebDeployDeployTests
    {
        private static readonly string Log = Path.Combine(Path.GetTempPath(), "landedex-webdeploy-tests-" + Guid.NewGuid().ToString("N") + ".log");

        static WebDeployDeployTests() => Environment.SetEnvironmentVariable("LANDEDEX_WEBDEPLOY_LOG", Log);

        private static byte[] Zip(params (string name, string content)[] entries)
        {
            var buffer = new MemoryStream();
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                foreach (var (name, content) in entries)
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                        writer.Write(content);
            return buffer.ToArray();
        }

        private static Dictionary<string, string> Settings(string website) => new Dictionary<string, string>
        {
            ["server"] = "https://localhost:8172/msdeploy.axd", ["website"] = website, ["username"] = "deployer", ["password"] = "secret"
        };

        private static JObject Sync(string website, string provider) =>
            File.ReadAllLines(Log).Select(JObject.Parse).Single(j => (string)j["destination"]["path"] == website && (string)j["destination"]["provider"] == provider);

        [Fact]
        public async Task WebApplicationSyncsItsContentLessSkippedFiles()
        {
            var website = "site-" + Guid.NewGuid().ToString("N");
            var context = DeployTest.Context(("web.zip", ArtifactType.WebApplication, Zip(("index.html", "hi"), ("App_Data/db.mdf", "db"))));
            var settings = Settings(website);
            settings["skip_files"] = @"App_Data\\db\.mdf";

            var output = await DeployTest.Deploy(new ProvidersModule(), "WebDeploy", context, settings);

            Assert.Contains("Total changes: 1 (1 added, 0 deleted, 0 updated, 2 bytes copied)", output);
            var sync = Sync(website, "contentPath");
            Assert.Equal(new[] { "index.html" }, sync["files"].Values<string>());
            Assert.Equal("https://localhost:8172/msdeploy.axd", (string)sync["destination"]["options"]["ComputerName"]);
            Assert.Equal("Basic", (string)sync["destination"]["options"]["AuthenticationType"]);
            Assert.True((bool)sync["syncOptions"]["DoNotDeleteRule"]);
        }

        [Fact]
        public async Task PackageParametersTakeWebsiteAndEnvironmentValues()
        {
            var website = "site-" + Guid.NewGuid().ToString("N");
            var parameters = "<parameters><parameter name=\"IIS Web Application Name\" defaultValue=\"Default Web Site\" /><parameter name=\"DbConnection\" defaultValue=\"none\" /></parameters>";
            var context = DeployTest.Context(("pkg.zip", ArtifactType.WebDeployPackage, Zip(("parameters.xml", parameters), ("Content/site/index.html", "hello"))));
            context.EnvironmentVariables["DbConnection"] = "Server=db1";

            await DeployTest.Deploy(new ProvidersModule(), "WebDeploy", context, Settings(website));

            var sync = Sync(website, "auto");
            Assert.Equal(website, (string)sync["parameters"].Single(p => (string)p["Name"] == "IIS Web Application Name")["Value"]);
            Assert.Equal("Server=db1", (string)sync["parameters"].Single(p => (string)p["Name"] == "DbConnection")["Value"]);
            Assert.Equal(new[] { "Content/site/index.html" }, sync["files"].Values<string>());
        }

        [Fact]
        public async Task NoDeployableArtifactFails()
        {
            var context = DeployTest.Context(("a.nupkg", ArtifactType.NuGetPackage, new byte[1]));
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => DeployTest.Deploy(new ProvidersModule(), "WebDeploy", context, Settings("x")));
            Assert.StartsWith("Neither 'WebDeploy package', nor 'Web application'", ex.Message);
        }

        [Fact]
        public async Task MissingPasswordFails()
        {
            var settings = Settings("x");
            settings.Remove("password");
            var ex = await Assert.ThrowsAsync<Exception>(() => DeployTest.Deploy(new ProvidersModule(), "WebDeploy", DeployTest.Context(("w.zip", ArtifactType.WebApplication, new byte[1])), settings));
            Assert.Equal("\"password\" setting is required.", ex.Message);
        }
    }
}
