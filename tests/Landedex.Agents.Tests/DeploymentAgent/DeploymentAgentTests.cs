using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Landedex.Deploy;
using Landedex.DeploymentAgent;
using Landedex.RemoteConsole;
using Landedex.Services;
using Microsoft.Web.Administration;
using Xunit;

namespace Landedex.Agents.Tests.DeploymentAgent
{
    public class DeploymentAgentTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "agent-tests-" + Guid.NewGuid().ToString("N"));
        private readonly Dictionary<string, string> agentSettings = new Dictionary<string, string>();

        public DeploymentAgentTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        [Fact]
        public async Task DeploysWindowsApplicationFilesFromArtifactZip()
        {
            var target = Path.Combine(root, "app");

            await Deploy(Artifact("app", ("bin/app.exe", "exe"), ("app.config", "cfg")), ("app.deploy_app", "true"), ("app.path", target));

            Assert.Equal("exe", File.ReadAllText(Path.Combine(target, "bin", "app.exe")));
            Assert.True(File.Exists(Path.Combine(target, "app.config")));
        }

        [Fact]
        public async Task DeploysWebApplicationToIisStandIn()
        {
            Environment.SetEnvironmentVariable("LANDEDEX_IIS_CONFIG_DIR", Path.Combine(root, "iis"));
            var sitePath = Path.Combine(root, "site");

            await Deploy(Artifact("web", ("index.html", "hello")),
                ("web.deploy_website", "true"), ("web.site_name", "Shop"), ("web.path", sitePath), ("web.port", "8081"), ("web.skip_acl", "true"));

            Assert.Equal("hello", File.ReadAllText(Path.Combine(sitePath, "index.html")));
            var site = new ServerManager().Sites["Shop"];
            Assert.Equal("*:8081:", site.Bindings[0].BindingInformation);
            Assert.Equal(sitePath, site.Applications["/"].VirtualDirectories[0].PhysicalPath);
        }

        [Fact]
        public async Task MissingSettingFailsWithItsName()
        {
            var ex = await Assert.ThrowsAsync<Exception>(() => Deploy(Artifact("app", ("a.txt", "a")), ("app.deploy_app", "true")));

            Assert.Equal("\"app.path\" setting is required.", ex.Message);
        }

        [Fact]
        public async Task ArtifactsDeployOnlyWithTheirOwnSettings()
        {
            var target = Path.Combine(root, "app");

            await Deploy(new[] { Artifact("app", ("a.txt", "a")), Artifact("other", ("b.txt", "b")) }, ("app.deploy_app", "true"), ("app.path", target));

            Assert.True(File.Exists(Path.Combine(target, "a.txt")));
            Assert.False(File.Exists(Path.Combine(target, "b.txt")));
        }

        [Fact]
        public async Task ApplicationOfAnotherDeploymentGroupIsSkipped()
        {
            agentSettings[Setting.DeploymentGroup] = "Web";
            var target = Path.Combine(root, "app");

            await Deploy(Artifact("app", ("a.txt", "a")), ("app.deploy_app", "true"), ("app.path", target), ("app.group", "Database"));

            Assert.False(Directory.Exists(target));
        }

        [Fact]
        public async Task DeployScriptsRunOnlyWhenEnabled()
        {
            var target = Path.Combine(root, "app");
            var artifact = Artifact("app", ("before-deploy.ps1", "exit 3"), ("a.txt", "a"));
            var settings = new[] { ("app.deploy_app", "true"), ("app.path", target) };

            var error = await Assert.ThrowsAnyAsync<Exception>(() => Deploy(artifact, settings));
            Assert.Equal("before-deploy.ps1 exited with code 3", error.Message);
            Assert.False(Directory.Exists(target));

            agentSettings[Setting.EnableDeployScripts] = "false";
            await Deploy(artifact, settings);
            Assert.True(File.Exists(Path.Combine(target, "a.txt")));
        }

        [Fact]
        public async Task RunOnceRouteAsksTheDeploymentJobHub()
        {
            var hubClient = new RunOnceHubClient();
            using (var container = BuildContainer(builder => builder.RegisterInstance(hubClient).As<IDeploymentJobHubClient>()))
            {
                container.Resolve<IApiServer>().Start();

                using (var client = new HttpClient())
                {
                    var answer = await client.GetStringAsync(Environment.GetEnvironmentVariable("LANDEDEX_AGENT_API_URL") + "api/runonce/job-7/migrate");

                    Assert.Equal("true", answer);
                }
            }
            Assert.Equal("job-7/migrate", hubClient.Asked);
        }

        private Task Deploy(DeployableArtifact artifact, params (string, string)[] settings) => Deploy(new[] { artifact }, settings);

        private async Task Deploy(DeployableArtifact[] artifacts, params (string Name, string Value)[] settings)
        {
            var context = new DeploymentContext { JobId = "job-1", BuildVersion = "1.0." + Guid.NewGuid().ToString("N") };
            foreach (var artifact in artifacts)
            {
                context.Artifacts.Add(artifact);
            }
            var providerSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var setting in settings)
            {
                providerSettings[setting.Name] = setting.Value;
            }

            using (var container = BuildContainer())
            using (var scope = container.BeginLifetimeScope())
            {
                await scope.Resolve<AgentDeploymentProvider>().Deploy(new DeploymentConsole(new SimpleConsole()), context, providerSettings, CancellationToken.None);
            }
        }

        private IContainer BuildContainer(Action<ContainerBuilder> register = null)
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule(new AgentModule());
            builder.RegisterInstance(new Settings(agentSettings)).As<IApplicationSettings>();
            register?.Invoke(builder);
            return builder.Build();
        }

        private DeployableArtifact Artifact(string name, params (string Path, string Content)[] files)
        {
            var zipPath = Path.Combine(root, name + "-" + Guid.NewGuid().ToString("N") + ".zip");
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                foreach (var file in files)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(file.Path).Open()))
                    {
                        writer.Write(file.Content);
                    }
                }
            }
            return new DeployableArtifact { Name = name, FileName = Path.GetFileName(zipPath), Type = ArtifactType.Zip, LocalPath = zipPath };
        }

        private class Settings : IApplicationSettings
        {
            private readonly Dictionary<string, string> values;

            public Settings(Dictionary<string, string> values) => this.values = values;

            public string GetSetting(string name) => values.TryGetValue(name, out var value) ? value : null;

            public IWebProxy GetWebProxy() => null;
        }

        private class RunOnceHubClient : IDeploymentJobHubClient
        {
            public string Asked;

            public Task<bool> RunOncePerDeployment(string jobId, string blockName)
            {
                Asked = jobId + "/" + blockName;
                return Task.FromResult(true);
            }
        }
    }
}
