/*
 * Tests IBuildService through the server's Autofac container from ServerContainer. The tests cover
 * building jobs and versions from a commit's YAML or the project's settings, moving queued jobs to
 * the account's cloud, keeping a cloud's failure count, and leaving an older build alone when a
 * rebuild is refused. Every test opens its own lifetime scope and gets a new account and project
 * from NewProject, whose names are unique per call, and each query filters by that build or
 * account id. Changes are saved with IUnitOfWork.Commit, and results are read back through
 * repositories resolved from a child scope.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Services;
using Xunit;

namespace Landedex.Server.Tests.Builds
{
    public class BuildServiceTests : IClassFixture<ServerContainer>
    {
        readonly ServerContainer services;

        public BuildServiceTests(ServerContainer services)
        {
            this.services = services;
        }

        // Two jobs, one per matrix row, each with the global variable.
        const string Yaml = "version: 2.0.{build}\nenvironment:\n  global:\n    GREETING: hello\n  matrix:\n  - TARGET: linux\n  - TARGET: windows\n";

        // An account whose plan runs one job at a time in the account's own cloud "local", and a
        // project of a plain git repository whose next build is number 7.
        internal static Project NewProject(ILifetimeScope scope)
        {
            var now = DateTimeOffset.UtcNow;
            var name = "acme-" + Guid.NewGuid().ToString("N");
            // ConcurrentJobs is 0, so the only allowance is the one private-cloud job.
            var plan = new Plan { PlanId = name, Name = "Team", ConcurrentJobs = 0, PrivateCloudConcurrentJobs = 1, TrialBuildsNumber = -1, PrivateRepositoriesAllowed = true };
            var image = new BuildWorkerImage { Name = "ubuntu", OsType = "Linux", Created = now };
            // BuildCloudName "local" matches the Name of the cloud added below, which is how jobs
            // of this account reach it.
            var account = new Account { Name = name, Plan = plan, PlanStatus = "active", AllowCustomBuildEnvironment = true, BuildCloudName = "local", DefaultBuildWorkerImage = image, BuildTimeoutMinutes = 60, Created = now };
            // Capacity 1 together with the plan's one job means only one of the two jobs from Yaml
            // can start at a time.
            var cloud = new BuildCloud { Account = account, Name = "local", CloudType = "LocalProcess", WorkersCapacity = 1, Created = now };
            // NextBuildNumber 7 fills {build} in Yaml, giving version 2.0.7. The stored
            // configuration is an empty BuildConfigurationModel, which the no-YAML cases fall back
            // to.
            var project = new Project
            {
                Account = account, Name = "web", Slug = "web", RepositoryType = "git", RepositoryName = "https://localhost/web.git", RepositoryBranch = "main",
                NextBuildNumber = 7, Configuration = new BuildConfiguration { ConfigurationJson = JsonUtility.Serialize(new BuildConfigurationModel(), false) }, Created = now
            };
            var context = scope.Resolve<IDatabaseFactory>().GetContext();
            // Adding the cloud and the project also brings in the account, plan and image they
            // reference.
            context.AddRange(cloud, project);
            scope.Resolve<IUnitOfWork>().Commit();
            return project;
        }

        internal static Task<Build> CreateBuild(ILifetimeScope scope, Project project)
        {
            var commit = new VcsCommit { CommitId = "0123456789abcdef", Branch = "main", Message = "Add page", LandedexYml = Yaml, Timestamp = DateTimeOffset.UtcNow };
            // RELEASE=yes is passed as an extra variable and shows up in every job's environment.
            return scope.Resolve<IBuildService>().CreateBuild(project, "main", commit, false, new Dictionary<string, string> { { "RELEASE", "yes" } });
        }

        [Fact]
        public async Task BuildIsCreatedWithAJobPerMatrixRowItsVersionAndVariables()
        {
            using var scope = services.Container.BeginLifetimeScope();
            var project = NewProject(scope);

            var build = await CreateBuild(scope, project);

            // Creating the build uses number 7 for the version and moves the project's counter to
            // 8.
            Assert.Equal(("2.0.7", "queued", 8), (build.Version, build.Status, project.NextBuildNumber));
            var variables = new List<string>();
            foreach (var job in build.Jobs)
            {
                var configuration = await scope.Resolve<IBuildJobService>().GetBuildJobConfiguration(job);
                // Variables are sorted by name and written as Name=Value, e.g. "GREETING=hello
                // LANDEDEX_JOB_NUMBER=1 RELEASE=yes TARGET=linux".
                variables.Add(string.Join(" ", configuration.EnvironmentVariables.OrderBy(v => v.Name).Select(v => $"{v.Name}={v.Value.Value}")));
            }
            // The job lists are sorted too, so the check does not depend on the order of
            // build.Jobs.
            Assert.Equal(new[]
            {
                "GREETING=hello LANDEDEX_JOB_NUMBER=1 RELEASE=yes TARGET=linux",
                "GREETING=hello LANDEDEX_JOB_NUMBER=2 RELEASE=yes TARGET=windows"
            }, variables.OrderBy(v => v));
            // Right after creation, both jobs wait in the account's queue.
            Assert.Equal(2, scope.Resolve<IAccountQueuedJobRepository>().GetMany(j => j.BuildId == build.BuildId).Count());
        }

        // A git repository with only .landedex.yml, one with no YAML (the project's own settings)
        // and a Subversion URL, whose files its provider cannot read.
        [Theory]
        [InlineData("git", ".landedex.yml", "2.0.7")]
        [InlineData("git", null, "7")]
        [InlineData("subversion", null, "7")]
        public async Task BuildTakesTheRepositorysYamlOrElseTheProjectSettings(string repositoryType, string yamlFile, string version)
        {
            using var scope = services.Container.BeginLifetimeScope();
            var project = NewProject(scope);
            // Each case gets its own repository folder under the container's data directory.
            var repository = Path.Combine(services.DataDir, "repositories", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(repository);
            // The Subversion case keeps this single command, and the git case replaces it.
            var commands = new List<(string, string)> { ("svnadmin", "create .") };
            if (repositoryType == "git")
            {
                // With yamlFile null, the same text goes into README, so the commit has a file but
                // no YAML, and the version falls back to the bare build number 7.
                File.WriteAllText(Path.Combine(repository, yamlFile ?? "README"), Yaml);
                commands = new List<(string, string)> { ("git", "init -q -b main"), ("git", "add -A"), ("git", "-c user.name=Ann -c user.email=ann@localhost commit -q -m Start") };
            }
            foreach (var (tool, arguments) in commands)
            {
                // Each tool is waited for, in order, so init comes before add and add before
                // commit.
                Process.Start(new ProcessStartInfo(tool, arguments) { WorkingDirectory = repository })!.WaitForExit();
            }
            project.RepositoryType = repositoryType;
            // Git is given the folder path, while Subversion gets the file URI that
            // Uri.AbsoluteUri makes of it.
            project.RepositoryName = repositoryType == "git" ? repository : new Uri(repository).AbsoluteUri;
            scope.Resolve<IUnitOfWork>().Commit();

            // The commit has no LandedexYml, so any YAML has to come from the repository itself.
            var commit = new VcsCommit { CommitId = "1", Branch = "main", Message = "Start", Timestamp = DateTimeOffset.UtcNow };
            var build = await scope.Resolve<IBuildService>().CreateBuild(project, "main", commit, false);

            Assert.Equal((version, "queued"), (build.Version, build.Status));
        }

        [Fact]
        public async Task QueuedJobGoesToTheCloudWithRoomAndTheOtherStaysQueued()
        {
            using var scope = services.Container.BeginLifetimeScope();
            var project = NewProject(scope);
            var build = await CreateBuild(scope, project);

            // One dequeue for the account fills the cloud's single slot.
            await scope.Resolve<IBuildService>().DequeueBuildJob(project.AccountId);

            using var check = scope.BeginLifetimeScope();
            var cloudJob = Assert.Single(check.Resolve<IBuildCloudJobRepository>().GetMany(j => j.BuildId == build.BuildId));
            // The job sent to the cloud is marked starting; its sibling (checked below) still has
            // status queued.
            Assert.Equal(("local", "starting"), (cloudJob.BuildCloud.Name, cloudJob.BuildJob.Job.Status));
            var queued = Assert.Single(check.Resolve<IAccountQueuedJobRepository>().GetMany(j => j.BuildId == build.BuildId));
            Assert.NotEqual(cloudJob.JobId, queued.JobId);
            Assert.Equal("queued", queued.BuildJob.Job.Status);
        }

        [Fact]
        public async Task JobReportedStartedAgainLeavesItsCloudsFailureCount()
        {
            using var scope = services.Container.BeginLifetimeScope();
            var project = NewProject(scope);
            var build = await CreateBuild(scope, project);
            var service = scope.Resolve<IBuildService>();
            await service.DequeueBuildJob(project.AccountId);
            var cloudJob = scope.Resolve<IBuildCloudJobRepository>().Get(j => j.BuildId == build.BuildId);
            // The first report starts the job; the count is then set to 1 to see whether a second
            // report changes it.
            await service.RunWorkerJob(cloudJob.JobId);
            cloudJob.BuildCloud.FailedStartsCount = 1;
            scope.Resolve<IUnitOfWork>().Commit();

            await service.RunWorkerJob(cloudJob.JobId);

            using var check = scope.BeginLifetimeScope();
            // The repeated RunWorkerJob leaves the count at 1.
            Assert.Equal(1, check.Resolve<IBuildCloudRepository>().Get(c => c.BuildCloudId == cloudJob.BuildCloudId).FailedStartsCount);
        }

        // The plan lowered below the jobs already running: a cloud with room still takes none.
        [Fact]
        public async Task QueuedJobStaysQueuedWhileRunningJobsExceedThePlan()
        {
            using var scope = services.Container.BeginLifetimeScope();
            var project = NewProject(scope);
            var build = await CreateBuild(scope, project);
            var service = scope.Resolve<IBuildService>();
            // This first dequeue puts one job into the cloud.
            await service.DequeueBuildJob(project.AccountId);
            project.Account.Plan.PrivateCloudConcurrentJobs = 0;
            // The plan now allows 0 private-cloud jobs while the cloud has room for 2, so only the
            // plan can hold back the second job.
            scope.Resolve<IBuildCloudRepository>().Get(c => c.AccountId == project.AccountId).WorkersCapacity = 2;
            scope.Resolve<IUnitOfWork>().Commit();

            await service.DequeueBuildJob(project.AccountId);

            using var check = scope.BeginLifetimeScope();
            // Still only the job from the first dequeue is on a cloud.
            Assert.Single(check.Resolve<IBuildCloudJobRepository>().GetMany(j => j.BuildId == build.BuildId));
        }

        // A rebuild that the plan refuses leaves the build it was to replace as it was.
        [Fact]
        public async Task RefusedRebuildKeepsTheOldBuild()
        {
            using var scope = services.Container.BeginLifetimeScope();
            var project = NewProject(scope);
            var build = await CreateBuild(scope, project);
            project.IsPrivateRepository = true;
            // A private repository under a plan that doesn't allow private repositories makes
            // CreateBuild refuse.
            project.Account.Plan.PrivateRepositoriesAllowed = false;
            scope.Resolve<IUnitOfWork>().Commit();

            var commit = new VcsCommit { CommitId = "0123456789abcdef", Branch = "main", Message = "Add page", LandedexYml = Yaml, Timestamp = DateTimeOffset.UtcNow };
            // The last argument names the existing build as the one the rebuild replaces.
            await Assert.ThrowsAsync<BusinessLogicException>(() => scope.Resolve<IBuildService>().CreateBuild(project, "main", commit, true, null, build.BuildId));

            using var check = scope.BeginLifetimeScope();
            var kept = check.Resolve<IBuildRepository>().Get(b => b.BuildId == build.BuildId);
            // The old build keeps version 2.0.7 and is not marked deleted.
            Assert.Equal(("2.0.7", false), (kept.Version, kept.IsDeleted));
        }
    }
}
