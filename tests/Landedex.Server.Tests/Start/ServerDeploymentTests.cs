/*
 * Runs deployments end to end on a started server. The Deploy helper creates a project, a
 * successful build job with artifacts in the system storage, and an environment for the given
 * provider. It then queues the deployment and polls until it completes, returning its status. The
 * webhook test checks the POST a local listener receives, and that a failed deployment leaves no
 * extra timers running. The S3 test checks that an artifact the server fetches from its own URL
 * lands in a local bucket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.S3;
using Autofac;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Landedex.Server.Tests.Start
{
    /// <summary>
    /// Deployments the server runs itself, through the providers its start registers: the build
    /// manager runs the job, the provider deploys the build's artifacts.
    /// </summary>
    [Collection("Timers")]
    public class ServerDeploymentTests : IClassFixture<StartedServer>
    {
        /// <summary>
        /// A minimal build configuration whose version format takes the build number.
        /// </summary>
        const string Yaml = "version: 1.0.{build}\n";

        readonly StartedServer server;

        public ServerDeploymentTests(StartedServer server)
        {
            this.server = server;
        }

        // A successful build of a new project, its job holding the given artifacts in the system
        // storage, deployed to a new environment of the provider with the settings; the
        // deployment's status once it finished.
        async Task<string> Deploy(string provider, Dictionary<string, string> settings, params Artifact[] artifacts)
        {
            // No agent directory is given, since the build is added below already finished rather
            // than run.
            var project = await server.NewProject(null, Yaml);
            int deploymentId;
            using (var scope = server.Container.BeginLifetimeScope())
            {
                var build = new Build { Project = scope.Resolve<IProjectService>().GetProject(project.ProjectId), Version = "1.0.1", Status = BuildStatus.Success, Created = DateTimeOffset.UtcNow };
                var buildJob = new BuildJob { Job = new Job { JobId = Guid.NewGuid().ToString("N"), Status = BuildStatus.Success, Created = DateTimeOffset.UtcNow } };
                // The job records the system storage's id, so its artifacts are read from that
                // storage.
                buildJob.ArtifactStorageId = scope.Resolve<IArtifactStorageConfigurationService>().GetSystemStorageConfiguration().ArtifactStorageId;
                foreach (var artifact in artifacts)
                {
                    buildJob.Artifacts.Add(artifact);
                }
                build.Jobs.Add(buildJob);
                scope.Resolve<IBuildRepository>().Add(build);
                scope.Resolve<IUnitOfWork>().Commit();
                var environment = await scope.Resolve<IDeploymentEnvironmentService>().AddEnvironment(build.Project.Account, new AddEnvironmentRequest
                {
                    Name = provider + "-target",
                    Provider = provider,
                    Settings = new DeploymentEnvironmentSettingsModel
                    {
                        EnvironmentVariables = new List<SecurableVariable>(),
                        ProviderSettings = settings.Select(s => new SecurableVariable { Name = s.Key, Value = new SecurableValue { Value = s.Value } }).ToList()
                    }
                });
                // Only the id leaves the scope; the status is read below from fresh scopes.
                deploymentId = (await scope.Resolve<IDeploymentService>().AddDeployment(environment, buildJob)).DeploymentId;
            }
            // Until re-reads the deployment until BuildStatus.IsCompleted holds, then returns that
            // last status.
            return await server.Until(s => s.Resolve<IDeploymentService>().GetDeployment(deploymentId).Status, BuildStatus.IsCompleted);
        }

        [Fact]
        public async Task WebhookDeploymentPostsTheBuildToTheUrlAndItsConsoleEnds()
        {
            using var receiver = new LocalHttpListener();
            // Answer(200) returns a task that completes with the first request the listener
            // receives.
            var received = receiver.Answer(200);

            var status = await Deploy("webhook", new Dictionary<string, string> { ["url"] = receiver.Url, ["authorization"] = "Bearer t0ken" });

            Assert.Equal(BuildStatus.Success, status);
            var request = await received;
            Assert.Equal(("POST", "Bearer t0ken"), (request.Method, request.Authorization));
            var payload = JObject.Parse(request.Body);
            // The JSON body carries the project's name and the build's version.
            Assert.Equal(("web", "1.0.1"), (payload.Value<string>("project_name"), payload.Value<string>("build_version")));

            // A deployment without a url fails, and neither leaves its console's send loops running.
            await Task.Delay(1500);
            var timers = Timer.ActiveCount;
            // An empty settings dictionary leaves out the url, so this deployment fails.
            Assert.Equal(BuildStatus.Failed, await Deploy("webhook", new Dictionary<string, string>()));
            await Task.Delay(1500);
            // Timer.ActiveCount counts the process's active timers; a count above the baseline
            // means a send loop kept running.
            Assert.True(Timer.ActiveCount <= timers, $"{Timer.ActiveCount} timers after the deployment, {timers} before");
        }

        [Fact]
        public async Task S3DeploymentUploadsTheArtifactToTheBucket()
        {
            var port = LocalServers.FreePort();
            using var moto = LocalServers.Start("moto_server", $"-H 127.0.0.1 -p {port}", port);
            try
            {
                // The AWS SDK reads AWS_ENDPOINT_URL_S3 as the S3 endpoint, so S3 clients the
                // server builds with default settings reach the local server.
                Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", $"http://127.0.0.1:{port}");
                using var s3 = new AmazonS3Client(new BasicAWSCredentials("key", "secret"), new AmazonS3Config { ServiceURL = $"http://127.0.0.1:{port}", ForcePathStyle = true });
                await s3.PutBucketAsync("site");
                // The build's artifact, served from the server's artifact URL.
                using var web = new LocalHttpListener();
                using (var scope = server.Container.BeginLifetimeScope())
                {
                    var systemSettings = scope.Resolve<ISystemSettingsService>();
                    var general = systemSettings.GetGeneralSettings();
                    // The server downloads artifacts from its own application URL, here the
                    // listener, which answers with the file's content.
                    general.ApplicationUrl = web.Url;
                    systemSettings.UpdateGeneralSettings(general);
                }
                var download = web.Answer(200, "{\"page\":1}");

                var status = await Deploy("S3", new Dictionary<string, string> { ["bucket"] = "site", ["folder"] = "v1", ["access_key_id"] = "key", ["secret_access_key"] = "secret" },
                    new Artifact { FileName = "out/page.json", Name = "page", Type = "File", Size = 10 });

                Assert.Equal(BuildStatus.Success, status);
                // The download went to the build job API under that URL.
                Assert.StartsWith("/api/buildjobs/", (await download).Path);
                // The object key is the folder setting followed by the artifact's file name: "v1"
                // and "out/page.json" give "v1/out/page.json".
                using var stored = await s3.GetObjectAsync("site", "v1/out/page.json");
                Assert.Equal("{\"page\":1}", await new StreamReader(stored.ResponseStream).ReadToEndAsync());
            }
            finally
            {
                // Kill(true) ends moto and any child processes even when an assertion fails.
                moto.Kill(true);
            }
        }
    }

    /// <summary>
    /// Tests that count the process's active timers run alone.
    /// </summary>
    [CollectionDefinition("Timers", DisableParallelization = true)]
    public class TimersCollection
    {
    }
}
