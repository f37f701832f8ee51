/*
 * Drives the server's background jobs end to end through the services of a running server shared
 * by the whole class. Each test creates its own project, makes the calls a web page or an agent's
 * hub would make in a fresh lifetime scope, and then polls with server.Until until the server's
 * own work shows in the repositories. Two helpers seed data the tests build on: a committed
 * successful build with one job, and an environment that uses the Agent provider. Local HTTP
 * listeners stand in for a webhook receiver and a cache storage server, so results are checked at
 * the HTTP boundary as well as in the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Autofac;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Services;
using Landedex.Stubs;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Landedex.Server.Tests.Start
{
    /// <summary>
    /// The jobs the web layer starts, through the services of the started server: it calls what
    /// the web pages and the agents' hubs would call, and the build manager does the rest.
    /// </summary>
    public class WebLayerJobsTests : IClassFixture<StartedServer>
    {
        /// <summary>
        /// Version template each test project starts from; the webhook test, whose build comes from
        /// CreateBuild, expects version 1.0.1 from it.
        /// </summary>
        const string Yaml = "version: 1.0.{build}\n";

        /// <summary>
        /// Shared by every test in the class through IClassFixture, so tests keep apart by each
        /// making its own project rather than by resetting the server.
        /// </summary>
        readonly StartedServer server;

        public WebLayerJobsTests(StartedServer server)
        {
            this.server = server;
        }

        /// <summary>
        /// Writes a finished build straight to the repository, skipping the build queue: status
        /// Success, version 1.0.1 and one successful job whose id is a fresh 32-digit hex Guid
        /// (format N). The project is reloaded through IProjectService in the given scope instead
        /// of using the passed object, and Commit runs before returning so the caller can read
        /// BuildId and later scopes can load the build.
        /// </summary>
        static Build SuccessfulBuild(ILifetimeScope scope, Project project)
        {
            var build = new Build { Project = scope.Resolve<IProjectService>().GetProject(project.ProjectId), Version = "1.0.1", Status = BuildStatus.Success, Created = DateTimeOffset.UtcNow };
            build.Jobs.Add(new BuildJob { Job = new Job { JobId = Guid.NewGuid().ToString("N"), Status = BuildStatus.Success, Created = DateTimeOffset.UtcNow } });
            scope.Resolve<IBuildRepository>().Add(build);
            scope.Resolve<IUnitOfWork>().Commit();
            return build;
        }

        /// <summary>
        /// Adds an environment named staging with the Agent provider to the project's account, with
        /// an empty variable list and one provider setting, agents_timeout, set to 5; the
        /// deployment tests use it both as something to delete and as the target an agent takes
        /// jobs from.
        /// </summary>
        static Task<DeploymentEnvironment> AddAgentEnvironment(ILifetimeScope scope, Project project)
        {
            return scope.Resolve<IDeploymentEnvironmentService>().AddEnvironment(scope.Resolve<IAccountRepository>().Get(a => a.AccountId == project.AccountId), new AddEnvironmentRequest
            {
                Name = "staging",
                Provider = "Agent",
                Settings = new DeploymentEnvironmentSettingsModel
                {
                    EnvironmentVariables = new List<SecurableVariable>(),
                    ProviderSettings = new List<SecurableVariable> { new SecurableVariable { Name = "agents_timeout", Value = new SecurableValue { Value = "5" } } }
                }
            });
        }

        [Fact]
        public async Task FinishedBuildSendsItsWebhookNotification()
        {
            // The task from Answer(200) completes with the request the listener receives, which is
            // the webhook call this test waits for.
            using var receiver = new LocalHttpListener();
            var received = receiver.Answer(200);
            // The notification is set in the project's YAML, pointing at the listener and firing
            // on build success, so only a successful completion should reach it.
            var project = await server.NewProject(null, Yaml + $"notifications:\n- provider: Webhook\n  url: {receiver.Url}\n  on_build_success: true\n");
            using (var scope = server.Container.BeginLifetimeScope())
            {
                // CreateBuild only queues the build; the cloud job row an agent would pick up
                // appears later, so the next line polls for it.
                await scope.Resolve<IBuildService>().CreateBuild(scope.Resolve<IProjectService>().GetProject(project.ProjectId), null, null, false);
            }
            var cloudJob = await server.Until(s => s.Resolve<IBuildCloudJobRepository>().Get(j => j.Build.ProjectId == project.ProjectId), j => j != null);

            // The build agent's calls, as its hub hands them on.
            using (var scope = server.Container.BeginLifetimeScope())
            {
                var builds = scope.Resolve<IBuildService>();
                // The worker id from the cloud job leads to the job context; running it and
                // completing it with Success is what a finished build looks like to the server.
                var context = await builds.GetBuildWorkerJob(cloudJob.WorkerId);
                await builds.RunWorkerJob(context.JobId);
                await builds.CompleteWorkerJob(context.JobId, BuildStatus.Success);
            }

            // Racing the request against a 60-second delay makes a missing webhook fail the test
            // instead of hanging it; Assert.Same passes only if the request task won.
            Assert.Same(received, await Task.WhenAny(received, Task.Delay(60000)));
            // The body is JSON with eventName and an eventData object, and BuildVersion in it
            // comes from the YAML version template.
            var payload = JObject.Parse((await received).Body);
            Assert.Equal("build_success", payload.Value<string>("eventName"));
            Assert.Equal("1.0.1", payload["eventData"].Value<string>("BuildVersion"));
        }

        [Fact]
        public async Task DeletedProjectHasItsBuildsDeleted()
        {
            var project = await server.NewProject(null, Yaml);
            int buildId;
            using (var scope = server.Container.BeginLifetimeScope())
            {
                // The build is committed before the project is deleted, so deletion has a stored
                // build to reach.
                buildId = SuccessfulBuild(scope, project).BuildId;
                await scope.Resolve<IProjectService>().DeleteProject(scope.Resolve<IProjectService>().GetProject(project.ProjectId));
            }

            // The builds are deleted after DeleteProject returns, so the test polls; the build row
            // stays readable and is only flagged IsDeleted.
            Assert.True(await server.Until(s => s.Resolve<IBuildRepository>().Get(b => b.BuildId == buildId).IsDeleted, deleted => deleted));
        }

        [Fact]
        public async Task DeletedEnvironmentHasItsDeploymentsDeleted()
        {
            var project = await server.NewProject(null, Yaml);
            int deploymentId;
            using (var scope = server.Container.BeginLifetimeScope())
            {
                var environment = await AddAgentEnvironment(scope, project);
                // The deployment is written straight to the repository and committed, so its id is
                // known before the environment is deleted.
                var deployment = new Deployment { ProjectId = project.ProjectId, DeploymentEnvironment = environment, Status = BuildStatus.Success, Created = DateTimeOffset.UtcNow };
                scope.Resolve<IDeploymentRepository>().Add(deployment);
                scope.Resolve<IUnitOfWork>().Commit();
                deploymentId = deployment.DeploymentId;
                await scope.Resolve<IDeploymentEnvironmentService>().DeleteEnvironment(environment);
            }

            // As with projects, the environment's deployments get their IsDeleted flag in the
            // background, so the test polls for it.
            Assert.True(await server.Until(s => s.Resolve<IDeploymentRepository>().Get(d => d.DeploymentId == deploymentId).IsDeleted, deleted => deleted));
        }

        [Fact]
        public async Task DeploymentThroughTheAgentProviderSucceedsWhenAnAgentStartsIt()
        {
            var project = await server.NewProject(null, Yaml);
            Deployment deployment;
            string jobId;
            using (var scope = server.Container.BeginLifetimeScope())
            {
                var build = SuccessfulBuild(scope, project);
                // AddDeployment takes the environment and the build's single job; the deployment
                // gets one job, whose id is what the agent side asks for.
                deployment = await scope.Resolve<IDeploymentService>().AddDeployment(await AddAgentEnvironment(scope, project), build.Jobs.Single());
                jobId = deployment.Jobs.Single().JobId;
            }

            // A deployment agent of the environment takes it, as the agents' hub hands its calls on.
            await server.Until(s => s.Resolve<IDeploymentJobService>().GetJob(jobId).Job.Status, status => status == BuildStatus.Running);
            // Only after the server has set the job Running does the agent side act:
            // CreateDeploymentJob registers agent web-1 on it, and its result is completed with
            // Success.
            using (var scope = server.Container.BeginLifetimeScope())
            {
                var deployments = scope.Resolve<IDeploymentService>();
                await deployments.CompleteDeploymentJob(await deployments.CreateDeploymentJob(jobId, "web-1"), BuildStatus.Success);
            }

            // BuildStatus.IsCompleted serves as the stop condition, so any finished status ends
            // the wait and the next assert checks that it was Success.
            var finished = await server.Until(s => s.Resolve<IDeploymentService>().GetDeployment(deployment.DeploymentId).Status, BuildStatus.IsCompleted);
            Assert.Equal(BuildStatus.Success, finished);
        }

        [Fact]
        public async Task BuildCacheItemSavedByAJobIsListedForTheNextAndDeletedWithTheProjectCache()
        {
            // The storage server runs on a free local port, and the same URL is given as both the
            // internal and the external address in the cache settings.
            var url = $"http://localhost:{LocalServers.FreePort()}/";
            // A fresh 2048-bit RSA key, exported with its private part as XML and base64-encoded,
            // goes to the storage server and to the cache settings alike.
            var key = Convert.ToBase64String(Encoding.UTF8.GetBytes(RSA.Create(2048).ToXmlString(true)));
            using var storage = new LandedexStorageServer(url, key);
            var project = await server.NewProject(null, Yaml);
            List<string> jobs;
            using (var scope = server.Container.BeginLifetimeScope())
            {
                var caches = scope.Resolve<IBuildCacheConfigurationService>();
                var account = scope.Resolve<IAccountRepository>().Get(a => a.AccountId == project.AccountId);
                // A cache configuration of type Landedex named storage is added to the project's
                // account; the jobs find it by that name below.
                caches.AddCache(account, new AddBuildCacheConfigurationRequest
                {
                    Name = "storage",
                    CacheType = "Landedex",
                    Settings = new BuildCacheSettingsLandedexStorage { StorageServerUrl = url, ExternalStorageServerUrl = url, SigningPrivateKeyBase64 = key }
                });
                var build = SuccessfulBuild(scope, project);
                // A second job is added so that one job can upload and the other can list what the
                // first saved.
                build.Jobs.Add(new BuildJob { Job = new Job { JobId = Guid.NewGuid().ToString("N"), Status = BuildStatus.Success, Created = DateTimeOffset.UtcNow } });
                foreach (var job in build.Jobs)
                {
                    // Both jobs point at the same cache; the following Commit stores these
                    // changes.
                    job.BuildCacheId = (await caches.FindCacheByName(account.AccountId, "storage")).BuildCacheId;
                }
                scope.Resolve<IUnitOfWork>().Commit();
                // jobs[0] uploads and jobs[1] reads, in the order build.Jobs holds them.
                jobs = build.Jobs.Select(j => j.JobId).ToList();
            }

            // The build agent's calls as its hub hands them on, and its upload as BuildRunner.SaveCache makes it.
            Task<IList<BuildCacheItem>> Items(ILifetimeScope scope, string jobId)
            {
                // Looks the job up again in the given scope and lists items through the cache
                // service chosen by the job's BuildCacheId.
                var job = scope.Resolve<IBuildJobService>().GetJob(jobId);
                return scope.Resolve<IBuildCacheConfigurationService>().GetCacheService(job.BuildCacheId).GetBuildCacheItems(job);
            }
            using var http = new HttpClient();
            using (var scope = server.Container.BeginLifetimeScope())
            {
                // Before the upload the cache holds nothing for the project's jobs.
                Assert.Empty(await Items(scope, jobs[0]));
                var job = scope.Resolve<IBuildJobService>().GetJob(jobs[0]);
                // The upload URL comes from the cache service for an item with job name hash linux
                // and path hash packages; the body is three bytes.
                var upload = new HttpRequestMessage(HttpMethod.Put, await scope.Resolve<IBuildCacheConfigurationService>().GetCacheService(job.BuildCacheId)
                    .GetBuildCacheItemUploadUrl(job, new BuildCacheItem { JobNameHash = "linux", PathHash = "packages" })) { Content = new ByteArrayContent(new byte[] { 1, 2, 3 }) };
                // Metadata travels as X-Object-Meta- headers, and the listing later reads Crc32,
                // IsDirectory, OriginalPath and Platform back from them.
                foreach (var (name, value) in new[] { ("Crc32", "55bc801d"), ("IsDirectory", "True"), ("OriginalPath", "packages"), ("Platform", "Linux") })
                {
                    upload.Headers.Add("X-Object-Meta-" + name, value);
                }
                (await http.SendAsync(upload)).EnsureSuccessStatusCode();
            }

            using (var scope = server.Container.BeginLifetimeScope())
            {
                // The item saved under the first job is the single one listed for the second,
                // since both jobs use the same cache.
                var item = Assert.Single(await Items(scope, jobs[1]));
                // Size 3 is the length of the uploaded body; the other six fields are the item's
                // two hashes and the four header values, read back unchanged.
                Assert.Equal(("linux", "packages", 3L, "55bc801d", true, "packages", "Linux"), (item.JobNameHash, item.PathHash, item.Size, item.Crc32, item.IsDirectory, item.OriginalPath, item.Platform));
                // GetUrl downloads the stored bytes unchanged.
                Assert.Equal(new byte[] { 1, 2, 3 }, await http.GetByteArrayAsync(item.GetUrl));
                // Deleting the project's build cache removes the items in the background, hence
                // the polling below.
                await scope.Resolve<IProjectService>().DeleteProjectBuildCache(scope.Resolve<IProjectService>().GetProject(project.ProjectId));
            }
            // Items is awaited through Result inside the poll, and the wait ends once the listing
            // is empty.
            Assert.Empty(await server.Until(s => Items(s, jobs[1]).Result, items => items.Count == 0));
        }
    }
}
