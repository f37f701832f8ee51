using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Autofac;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Server.Tests.Services;
using Landedex.Services;
using Xunit;

namespace Landedex.Server.Tests.Builds
{
    public class BuildServiceTests : IClassFixture<ServicesContainer>
    {
        readonly ServicesContainer services;

        public BuildServiceTests(ServicesContainer services)
        {
            this.services = services;
        }

        class Settings : IApplicationSettings
        {
            public IApplicationSettings Host;
            public Dictionary<string, string> Values = new Dictionary<string, string>();
            public T GetSettings<T>() where T : new() => Host.GetSettings<T>();
            public string GetSetting(string settingName) => Values.TryGetValue(settingName, out var value) ? value : Host.GetSetting(settingName);
        }

        public class NoEvents : DispatchProxy
        {
            protected override object Invoke(MethodInfo method, object[] args) => method.ReturnType == typeof(Task) ? Task.CompletedTask : null;
        }

        // The services builds use, as Services.Module registers them (it does not compile yet: it
        // registers ProjectService), with the memory queue and the host's events going nowhere.
        // The system account holds the system artifact storage, as setup makes it.
        ILifetimeScope Scope()
        {
            var settings = new Settings { Host = services.Container.Resolve<IApplicationSettings>() };
            settings.Values["Messaging.BuildManagerQueueName"] = "build-manager";
            settings.Values["System.MaximumJobTimeoutMinutes"] = "60";
            var scope = services.Container.BeginLifetimeScope(b =>
            {
                b.RegisterInstance(settings).As<IApplicationSettings>();
                b.RegisterModule<MemoryQueueModule>();
                b.RegisterInstance(DispatchProxy.Create<IAccountEvents, NoEvents>());
                b.RegisterInstance(DispatchProxy.Create<IProjectEvents, NoEvents>());
                b.RegisterInstance(DispatchProxy.Create<IBuildJobEvents, NoEvents>());
                b.RegisterType<SecurityContext>().As<ISecurityContext>().InstancePerLifetimeScope();
                b.RegisterType<AccountService>().As<IAccountService>();
                b.RegisterType<ServerLicensingClientService>().As<IServerLicensingClientService>();
                b.RegisterType<TimeZoneService>().As<ITimeZoneService>();
                b.RegisterType<BuildService>().As<IBuildService>();
                b.RegisterType<BuildJobService>().As<IBuildJobService>();
                b.RegisterType<DeploymentDeletionService>().As<IDeploymentDeletionService>();
                b.RegisterType<JobService>().As<IJobService>();
                b.RegisterType<JobDetailsStorageServiceFactory>().As<IJobDetailsStorageServiceFactory>();
                b.RegisterType<BuildWorkerImageService>().As<IBuildWorkerImageService>();
                b.RegisterType<GitService>().Keyed<ISourceControlProvider>("git");
                b.RegisterType<CancellationTokenService>().As<ICancellationTokenService>().SingleInstance();
                b.RegisterType<EventLogService>().As<IEventLogService>().SingleInstance();
                b.RegisterType<SqlServerJobDetailsStorageService>().Keyed<IJobDetailsStorageService>("sql");
                b.RegisterType<SqlServerEventLogStorageService>().Keyed<IEventLogStorageService>("sql");
                b.RegisterType<BuildCloudConfigurationService>().As<IBuildCloudConfigurationService>();
                b.RegisterType<BuildCacheConfigurationService>().As<IBuildCacheConfigurationService>();
            });
            scope.Resolve<IQueueingService>().CreateQueueAsync("build-manager").Wait();

            if (scope.Resolve<IAccountRepository>().Get(a => a.AccountId == 1) == null)
            {
                var system = new Account { Name = "system", IsAdmin = true, Created = DateTime.UtcNow };
                scope.Resolve<IAccountRepository>().Add(system);
                scope.Resolve<IUnitOfWork>().Commit();
                scope.Resolve<IArtifactStorageConfigurationService>().AddStorage(system, new AddArtifactStorageConfigurationRequest
                {
                    Name = "builds-artifacts",
                    StorageType = "FileSystem",
                    Settings = new ArtifactStorageSettingsFileSystem { Path = Path.Combine(services.DataDir, "artifacts") }
                });
                var systemSettings = scope.Resolve<ISystemSettingsService>();
                var buildEnvironment = systemSettings.GetBuildEnvironmentSettings();
                buildEnvironment.ArtifactStorage = "builds-artifacts";
                systemSettings.UpdateBuildEnvironmentSettings(buildEnvironment);
            }
            return scope;
        }

        // Two jobs, one per matrix row, each with the global variable.
        const string Yaml = "version: 2.0.{build}\nenvironment:\n  global:\n    GREETING: hello\n  matrix:\n  - TARGET: linux\n  - TARGET: windows\n";

        // An account whose plan runs one job at a time in the account's own cloud "local", and a
        // project of a plain git repository whose next build is number 7.
        static Project NewProject(ILifetimeScope scope)
        {
            var now = DateTimeOffset.UtcNow;
            var name = "acme-" + Guid.NewGuid().ToString("N");
            var plan = new Plan { PlanId = name, Name = "Team", ConcurrentJobs = 0, PrivateCloudConcurrentJobs = 1, TrialBuildsNumber = -1, PrivateRepositoriesAllowed = true };
            var image = new BuildWorkerImage { Name = "ubuntu", OsType = "Linux", Created = now };
            var account = new Account { Name = name, Plan = plan, PlanStatus = "active", AllowCustomBuildEnvironment = true, BuildCloudName = "local", DefaultBuildWorkerImage = image, BuildTimeoutMinutes = 60, Created = now };
            var cloud = new BuildCloud { Account = account, Name = "local", CloudType = "LocalProcess", WorkersCapacity = 1, Created = now };
            var project = new Project
            {
                Account = account, Name = "web", Slug = "web", RepositoryType = "git", RepositoryName = "https://localhost/web.git", RepositoryBranch = "main",
                NextBuildNumber = 7, Configuration = new BuildConfiguration { ConfigurationJson = JsonUtility.Serialize(new BuildConfigurationModel(), false) }, Created = now
            };
            var context = scope.Resolve<IDatabaseFactory>().GetContext();
            context.AddRange(cloud, project);
            scope.Resolve<IUnitOfWork>().Commit();
            return project;
        }

        static Task<Build> CreateBuild(ILifetimeScope scope, Project project)
        {
            var commit = new VcsCommit { CommitId = "0123456789abcdef", Branch = "main", Message = "Add page", LandedexYml = Yaml, Timestamp = DateTimeOffset.UtcNow };
            return scope.Resolve<IBuildService>().CreateBuild(project, "main", commit, false, new Dictionary<string, string> { { "RELEASE", "yes" } });
        }

        [Fact]
        public async Task BuildIsCreatedWithAJobPerMatrixRowItsVersionAndVariables()
        {
            using var scope = Scope();
            var project = NewProject(scope);

            var build = await CreateBuild(scope, project);

            Assert.Equal(("2.0.7", "queued", 8), (build.Version, build.Status, project.NextBuildNumber));
            var variables = new List<string>();
            foreach (var job in build.Jobs)
            {
                var configuration = await scope.Resolve<IBuildJobService>().GetBuildJobConfiguration(job);
                variables.Add(string.Join(" ", configuration.EnvironmentVariables.OrderBy(v => v.Name).Select(v => $"{v.Name}={v.Value.Value}")));
            }
            Assert.Equal(new[]
            {
                "GREETING=hello LANDEDEX_JOB_NUMBER=1 RELEASE=yes TARGET=linux",
                "GREETING=hello LANDEDEX_JOB_NUMBER=2 RELEASE=yes TARGET=windows"
            }, variables.OrderBy(v => v));
            Assert.Equal(2, scope.Resolve<IAccountQueuedJobRepository>().GetMany(j => j.BuildId == build.BuildId).Count());
        }

        [Fact]
        public async Task QueuedJobGoesToTheCloudWithRoomAndTheOtherStaysQueued()
        {
            using var scope = Scope();
            var project = NewProject(scope);
            var build = await CreateBuild(scope, project);

            await scope.Resolve<IBuildService>().DequeueBuildJob(project.AccountId);

            using var check = scope.BeginLifetimeScope();
            var cloudJob = Assert.Single(check.Resolve<IBuildCloudJobRepository>().GetMany(j => j.BuildId == build.BuildId));
            Assert.Equal(("local", "starting"), (cloudJob.BuildCloud.Name, cloudJob.BuildJob.Job.Status));
            var queued = Assert.Single(check.Resolve<IAccountQueuedJobRepository>().GetMany(j => j.BuildId == build.BuildId));
            Assert.NotEqual(cloudJob.JobId, queued.JobId);
            Assert.Equal("queued", queued.BuildJob.Job.Status);
        }

        [Fact]
        public async Task JobThatNeverStartsIsCancelledWithItsBuild()
        {
            using var scope = Scope();
            var project = NewProject(scope);
            var build = await CreateBuild(scope, project);
            var service = scope.Resolve<IBuildService>();
            await service.DequeueBuildJob(project.AccountId);
            var jobId = scope.Resolve<IBuildCloudJobRepository>().GetMany(j => j.BuildId == build.BuildId).Single().JobId;

            await service.CancelTimeoutBuildJob(project.AccountId, jobId, "Image 'ubuntu' is not supported by the target cloud.");

            using var check = scope.BeginLifetimeScope();
            Assert.Empty(check.Resolve<IBuildCloudJobRepository>().GetMany(j => j.BuildId == build.BuildId));
            Assert.Empty(check.Resolve<IAccountQueuedJobRepository>().GetMany(j => j.BuildId == build.BuildId));
            var cancelled = check.Resolve<IBuildService>().GetBuild(build.BuildId);
            Assert.Equal("cancelled", cancelled.Status);
            Assert.All(cancelled.Jobs, j => Assert.Equal("cancelled", j.Job.Status));
        }
    }
}
