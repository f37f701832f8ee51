using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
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
using Newtonsoft.Json.Linq;
using Xunit;

namespace Landedex.Agents.Tests.DeploymentAgent
{
    public class DeploymentAgentTests : IClassFixture<StandInServer>, IDisposable
    {
        /// <summary>
        /// A fresh Guid for each test instance keeps one test's target and site folders apart from
        /// another's. The server and its data folder, by contrast, are shared by the whole class.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "agent-tests-" + Guid.NewGuid().ToString("N"));
        private readonly Dictionary<string, string> agentSettings = new Dictionary<string, string>();
        private readonly StandInServer server;

        public DeploymentAgentTests(StandInServer server)
        {
            this.server = server;
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// The agent as 040's Main joins it (AgentModule: DeploymentAgentHost, also its hub client)
        /// gets a deployment file's job from the stand-in server.
        /// </summary>
        [Fact]
        public void DeploysWindowsApplicationFilesFromArtifactZip()
        {
            var target = Path.Combine(root, "app");
            // The AccessKey here is the same value the agent gets below as EnvironmentAccessKey,
            // so both sides name the staging environment.
            File.WriteAllText(Path.Combine(server.Data, "environments.json"), "[{\"Name\":\"staging\",\"AccessKey\":\"deployment-agent-tests\"}]");
            agentSettings[Setting.ApplicationUrl] = server.Url;
            agentSettings[Setting.EnvironmentAccessKey] = "deployment-agent-tests";
            var deployment = new AgentDeploymentContext { JobId = "deployment-1", BuildVersion = "1.0." + Guid.NewGuid().ToString("N") };
            // Settings are given only under the app. prefix. The assertions at the end check that
            // the app artifact is extracted into target, keeping its bin folder, while the other
            // artifact's b.txt is not.
            deployment.Artifacts.Add(Artifact("app", ("bin/app.exe", "exe"), ("app.config", "cfg")));
            deployment.Artifacts.Add(Artifact("other", ("b.txt", "b")));
            deployment.ProviderSettings.Add(new AgentDeploymentContext.Variable { Name = "app.deploy_app", Value = "true" });
            deployment.ProviderSettings.Add(new AgentDeploymentContext.Variable { Name = "app.path", Value = target });
            // EnvironmentName is added to the serialized context, naming the environment written
            // to environments.json above.
            var file = JObject.FromObject(deployment);
            file["EnvironmentName"] = "staging";
            Directory.CreateDirectory(Path.Combine(server.Data, "deployments"));
            File.WriteAllText(Path.Combine(server.Data, "deployments", "deployment-1.json"), file.ToString());

            using (var container = BuildContainer())
            {
                container.Resolve<IDeploymentAgentHost>().Start();
                // The test polls the server log, every 200 ms for up to 60 s, until a CompleteJob
                // call appears, and only then disposes the container and checks the results.
                StandInServer.WaitFor(() => server.Log().Any(e => (string)e["method"] == "CompleteJob"), "the deployment job");
            }

            var log = server.Log();
            // The server's result for createDeploymentJob of deployment-1 is the job id that the
            // console writes and CompleteJob must carry; a result "j-1" would require
            // CompleteJob's args to be ["j-1","success"].
            var jobId = (string)log.Single(e => (string)e["method"] == "createDeploymentJob" && (string)e["args"][1] == "deployment-1")["result"];
            Assert.Contains(log, e => (string)e["method"] == "WriteConsole" && (string)e["args"][0] == jobId);
            Assert.Equal(new JArray(jobId, "success"), log.Single(e => (string)e["method"] == "CompleteJob")["args"]);
            Assert.Equal("exe", File.ReadAllText(Path.Combine(target, "bin", "app.exe")));
            Assert.True(File.Exists(Path.Combine(target, "app.config")));
            Assert.False(File.Exists(Path.Combine(target, "b.txt")));
        }

        [Fact]
        public async Task DeploysWebApplicationToIisStandIn()
        {
            // A process-wide environment variable that places the IIS configuration folder inside
            // this test's root, from which the ServerManager below reads the site.
            Environment.SetEnvironmentVariable("LANDEDEX_IIS_CONFIG_DIR", Path.Combine(root, "iis"));
            var sitePath = Path.Combine(root, "site");

            await Deploy(Artifact("web", ("index.html", "hello")),
                ("web.deploy_website", "true"), ("web.site_name", "Shop"), ("web.path", sitePath), ("web.port", "8081"), ("web.skip_acl", "true"));

            Assert.Equal("hello", File.ReadAllText(Path.Combine(sitePath, "index.html")));
            var site = new ServerManager().Sites["Shop"];
            // IIS binding information is IP:port:host, so web.port 8081 with no address or host
            // gives "*:8081:".
            Assert.Equal("*:8081:", site.Bindings[0].BindingInformation);
            Assert.Equal(sitePath, site.Applications["/"].VirtualDirectories[0].PhysicalPath);
        }

        [Fact]
        public async Task SiteAndApplicationInFoldersThatExistGetTheirAppPools()
        {
            Environment.SetEnvironmentVariable("LANDEDEX_IIS_CONFIG_DIR", Path.Combine(root, "iis"));
            var sitePath = Path.Combine(root, "site");
            // The api folder exists before either deployment, as the test's name requires.
            Directory.CreateDirectory(Path.Combine(sitePath, "api"));
            var artifact = Artifact("web", ("index.html", "hello"));

            // With no web.apppool_name given, the site's pool is named after the site, Shop.
            await Deploy(artifact, ("web.deploy_website", "true"), ("web.site_name", "Shop"), ("web.path", sitePath), ("web.skip_acl", "true"));
            Assert.NotNull(new ServerManager().ApplicationPools["Shop"]);

            // The same artifact is deployed again into the existing site, this time as the /api
            // application with its own pool, ShopApi.
            await Deploy(artifact, ("web.deploy_website", "true"), ("web.site_name", "Shop"), ("web.path", sitePath), ("web.application_name", "api"), ("web.apppool_name", "ShopApi"), ("web.skip_acl", "true"));
            var iis = new ServerManager();
            Assert.Equal("ShopApi", iis.Sites["Shop"].Applications["/api"].ApplicationPoolName);
            Assert.NotNull(iis.ApplicationPools["ShopApi"]);
        }

        [Fact]
        public async Task MissingSettingFailsWithItsName()
        {
            // ThrowsAsync accepts exactly Exception, not a subclass, and the message must name the
            // one missing setting, app.path.
            var ex = await Assert.ThrowsAsync<Exception>(() => Deploy(Artifact("app", ("a.txt", "a")), ("app.deploy_app", "true")));

            Assert.Equal("\"app.path\" setting is required.", ex.Message);
        }

        [Fact]
        public async Task ApplicationOfAnotherDeploymentGroupIsSkipped()
        {
            // The agent is in group Web while app.group says Database. Deploy still returns
            // without error, and no target folder is made.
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

            // With EnableDeployScripts unset, the artifact's before-deploy.ps1 runs, and its exit
            // code 3 fails the deployment before any file reaches target.
            var error = await Assert.ThrowsAnyAsync<Exception>(() => Deploy(artifact, settings));
            Assert.Equal("before-deploy.ps1 exited with code 3", error.Message);
            Assert.False(Directory.Exists(target));

            // Settings reads agentSettings at each call and Deploy builds a new container, so this
            // value holds for the second run, which then succeeds with the same artifact.
            agentSettings[Setting.EnableDeployScripts] = "false";
            await Deploy(artifact, settings);
            Assert.True(File.Exists(Path.Combine(target, "a.txt")));
        }

        [Fact]
        public async Task RunOnceRouteAsksTheDeploymentJobHub()
        {
            var hubClient = new RunOnceHubClient();
            // Registered after AgentModule, this instance is the IDeploymentJobHubClient that
            // Autofac resolves, so the route's call lands in RunOnceHubClient.
            using (var container = BuildContainer(builder => builder.RegisterInstance(hubClient).As<IDeploymentJobHubClient>()))
            {
                container.Resolve<IApiServer>().Start();

                using (var client = new HttpClient())
                {
                    // The base URL comes from LANDEDEX_AGENT_API_URL and must end in "/" because
                    // the path is appended to it. The body "true" is the hub client's answer as
                    // text.
                    var answer = await client.GetStringAsync(Environment.GetEnvironmentVariable("LANDEDEX_AGENT_API_URL") + "api/runonce/job-7/migrate");

                    Assert.Equal("true", answer);
                }
            }
            Assert.Equal("job-7/migrate", hubClient.Asked);
        }

        private async Task Deploy(DeployableArtifact artifact, params (string Name, string Value)[] settings)
        {
            // A new Guid in BuildVersion gives each Deploy call its own version, even when one
            // test deploys twice.
            var context = new DeploymentContext { JobId = "job-1", BuildVersion = "1.0." + Guid.NewGuid().ToString("N") };
            context.Artifacts.Add(artifact);
            // Names are matched case-insensitively, and a repeated name keeps its last value.
            var providerSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var setting in settings)
            {
                providerSettings[setting.Name] = setting.Value;
            }

            // A new container per call picks up agentSettings as they are now. The provider comes
            // from a child lifetime scope, and any exception from Deploy reaches the test.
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
            // This runs after the module's and Settings' registrations, so whatever it registers
            // overrides theirs when a single service is resolved.
            register?.Invoke(builder);
            return builder.Build();
        }

        /// <summary>
        /// A zip of the files, on the stand-in server's uploads.
        /// </summary>
        private DeployableArtifact Artifact(string name, params (string Path, string Content)[] files)
        {
            var zipPath = Path.Combine(server.Uploads, name + "-" + Guid.NewGuid().ToString("N") + ".zip");
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                foreach (var file in files)
                {
                    // Entry names keep their forward slashes, so "bin/app.exe" extracts into a bin
                    // subfolder.
                    using (var writer = new StreamWriter(zip.CreateEntry(file.Path).Open()))
                    {
                        writer.Write(file.Content);
                    }
                }
            }
            // The archive is closed before FileInfo reads its length, so Size counts the finished
            // zip. Url points at the file under the server's uploads/ path.
            return new DeployableArtifact { Name = name, FileName = Path.GetFileName(zipPath), Type = ArtifactType.Zip, Size = new FileInfo(zipPath).Length, Url = server.Url + "uploads/" + Path.GetFileName(zipPath) };
        }

        private class Settings : IApplicationSettings
        {
            /// <summary>
            /// This is the test's own dictionary, not a copy, so settings changed after the
            /// container is built are still seen.
            /// </summary>
            private readonly Dictionary<string, string> values;

            public Settings(Dictionary<string, string> values)
            {
                this.values = values;
            }

            public string GetSetting(string name)
            {
                // An unset setting comes back as null.
                return values.TryGetValue(name, out var value) ? value : null;
            }

            public IWebProxy GetWebProxy()
            {
                return null;
            }
        }

        private class RunOnceHubClient : IDeploymentJobHubClient
        {
            /// <summary>
            /// Holds the last jobId/blockName the route asked about, for example "job-7/migrate".
            /// </summary>
            public string Asked;

            public Task<bool> RunOncePerDeployment(string jobId, string blockName)
            {
                Asked = jobId + "/" + blockName;
                return Task.FromResult(true);
            }
        }
    }
}
