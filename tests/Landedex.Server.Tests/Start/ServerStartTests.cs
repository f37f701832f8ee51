/*
 * Tests the server as its start brings it up, with one StartedServer shared by the class.
 * StartedServer.NewProject builds an account with a cloud named "local", a git repository holding
 * the given landedex.yml, and a project on it. The tests check the new database and queues. They
 * restart the server after editing stored queue rows so that schedules fall due. They watch the
 * event log, queue rows and build cloud jobs through Until. Where a build agent calls back,
 * AgentCall accepts its TCP call so the test can check its worker token and host.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Autofac;
using Landedex.BuildWorkers.AgentProcess;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Server;
using Landedex.Server.Tests.Clouds;
using Landedex.Services;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Landedex.Server.Tests.Start
{
    /// <summary>
    /// The server as its start brings it up: its container with the build manager and scheduler
    /// started.
    /// </summary>
    public sealed class StartedServer : ServerContainer
    {
        public StartedServer() : base(true)
        {
        }

        // An account whose builds run one at a time in its cloud "local", a LocalProcess cloud that
        // starts the build agent of the given folder unless another cloud is given, and a project on
        // a local git repository whose landedex.yml is the one given.
        public async Task<Project> NewProject(string agentDirectory, string yaml, int jobStartTimeoutSeconds = 600, int workersCapacity = 1, int? provisioningAttempts = null,
            string cloudType = BuildCloudType.LocalProcess, object cloudSettings = null)
        {
            using var scope = Container.BeginLifetimeScope();
            var now = DateTimeOffset.UtcNow;
            var name = "acme-" + Guid.NewGuid().ToString("N");
            // The plan id reuses the unique account name, so each call gets its own plan.
            var plan = new Plan { PlanId = name, Name = "Team", PrivateCloudConcurrentJobs = 1, TrialBuildsNumber = -1, PrivateRepositoriesAllowed = true };
            var image = new BuildWorkerImage { Name = "ubuntu", OsType = "Linux", Created = now };
            // BuildCloudName "local" selects the cloud added below under that name.
            var account = new Account { Name = name, Plan = plan, PlanStatus = "active", AllowCustomBuildEnvironment = true, BuildCloudName = "local", DefaultBuildWorkerImage = image, BuildTimeoutMinutes = 60, Created = now };
            scope.Resolve<IAccountRepository>().Add(account);
            // The account is committed before AddCloud, which is given the saved account.
            scope.Resolve<IUnitOfWork>().Commit();
            await scope.Resolve<IBuildCloudConfigurationService>().AddCloud(account, new AddBuildCloudConfigurationRequest
            {
                Name = "local",
                CloudType = cloudType,
                WorkersCapacity = workersCapacity,
                Settings = new BuildCloudConfigurationSettings
                {
                    FailureStrategy = new BuildCloudConfigurationSettings.FailureStrategySettings { JobStartTimeoutSeconds = jobStartTimeoutSeconds, ProvisioningAttempts = provisioningAttempts },
                    CloudSettings = cloudSettings ?? new BuildCloudLocalProcessSettings
                    {
                        General = new BuildCloudLocalProcessSettings.GeneralSettings { BuildAgentDirectory = agentDirectory, ProjectBuildsDirectory = Path.Combine(DataDir, "builds") }
                    }
                }
            });

            var repository = Path.Combine(DataDir, "repositories", name);
            Directory.CreateDirectory(repository);
            File.WriteAllText(Path.Combine(repository, "landedex.yml"), yaml);
            // Each git step runs in the repository and is waited for before the next; the commit
            // sets its author inline, so no git configuration on the machine is needed.
            foreach (var git in new[] { "init -q -b main", "add landedex.yml", "-c user.name=Ann -c user.email=ann@localhost commit -q -m Start" })
            {
                Process.Start(new ProcessStartInfo("git", git) { WorkingDirectory = repository })!.WaitForExit();
            }
            var project = new Project
            {
                Account = account, Name = "web", Slug = "web", RepositoryType = "git", RepositoryName = repository, RepositoryBranch = "main", NextBuildNumber = 1,
                Configuration = new BuildConfiguration { ConfigurationJson = JsonUtility.Serialize(new BuildConfigurationModel(), false) }, Created = now
            };
            scope.Resolve<IProjectRepository>().Add(project);
            scope.Resolve<IUnitOfWork>().Commit();
            return project;
        }
    }

    public class ServerStartTests : IClassFixture<StartedServer>
    {
        const string Yaml = "version: 1.0.{build}\n";

        readonly StartedServer server;

        public ServerStartTests(StartedServer server)
        {
            this.server = server;
        }

        // The worker id the next build agent that calls the server gives, the host it calls, and
        // its call, left open.
        async Task<(string Token, string Host, TcpClient Agent)> AgentCall()
        {
            // The listener is the one build agents call; the first call made after this point is
            // accepted.
            var accept = server.Agents.AcceptTcpClientAsync();
            // Fails the test unless an agent calls within sixty seconds; Assert.Same checks that
            // the accept finished first.
            Assert.Same(accept, await Task.WhenAny(accept, Task.Delay(60000)));
            var agent = await accept;
            var buffer = new byte[4096];
            // A single read of up to 4096 bytes is taken as the request's header block.
            var request = Encoding.ASCII.GetString(buffer, 0, await agent.GetStream().ReadAsync(buffer));

            string Header(string name)
            {
                // Returns the text after "Name: " on the first header line with that name, or null
                // if there is none.
                return request.Split("\r\n").FirstOrDefault(l => l.StartsWith(name + ": "))?.Substring(name.Length + 2);
            }

            // The Authorization value comes back as the token, which callers compare with "token "
            // plus the worker id.
            return (Header("Authorization"), Header("Host"), agent);
        }

        [Fact]
        public async Task ServerStartsOnANewDatabaseFile()
        {
            using var scope = server.Container.BeginLifetimeScope();
            // The server's start creates the database file in the data folder and applies every
            // migration.
            Assert.True(File.Exists(Path.Combine(server.DataDir, "landedex.db")));
            var database = scope.Resolve<IDatabaseFactory>().GetContext().Database;
            Assert.NotEmpty(database.GetAppliedMigrations());
            Assert.Empty(database.GetPendingMigrations());
            var queues = scope.Resolve<IQueueingService>();
            // Both queues the build manager and the scheduler use exist after start.
            Assert.True(await queues.QueueExistsAsync("build-manager"));
            Assert.True(await queues.QueueExistsAsync("schedule-jobs"));
        }

        [Fact]
        public async Task ScheduleAddedBeforeARestartRunsAtItsTimeAfterIt()
        {
            int scheduleId;
            using (var scope = server.Container.BeginLifetimeScope())
            {
                var account = new Account { Name = "schedules-" + Guid.NewGuid().ToString("N"), Created = DateTime.UtcNow };
                // "0 0 1 1 *" fires once a year, at midnight at the start of the year, so the
                // schedule would not run during the test by itself.
                var schedule = new Schedule { Account = account, Name = "Count jobs", IsActive = true, CrontabExpression = "0 0 1 1 *", ScheduleJobType = "CountRunningBuildJobs" };
                scheduleId = (await scope.Resolve<IScheduleService>().AddSchedule(schedule)).ScheduleId;
            }
            // While the server is stopped, its stored run is brought to two seconds from now.
            var due = DateTimeOffset.UtcNow.AddSeconds(2);
            server.Restart(scope =>
            {
                // With the server stopped, the schedule's stored queue row is moved to two seconds
                // ahead, so it fires soon after the restart.
                scope.Resolve<IQueueMessageRepository>().Get(m => m.QueueName == "schedule-jobs").ScheduledEnqueue = due;
                scope.Resolve<IUnitOfWork>().Commit();
            });

            // Until polls until both the start and the finish entries of the schedule's run are
            // logged.
            var messages = await server.Until(s => s.Resolve<IEventLogRepository>().GetMany(e => e.PartitionKey == "Schedule_" + scheduleId).Select(e => e.Message).ToList(),
                m => m.Count >= 2);

            // Ordering by length puts the shorter "started" entry first, whatever order the
            // entries were written in.
            Assert.Collection(messages.OrderBy(m => m.Length),
                m => Assert.Equal("[1] Schedule started", m),
                m => Assert.StartsWith("[1] Schedule finished in ", m));
            using var check = server.Container.BeginLifetimeScope();
            // The run is recorded no earlier than the moment it was made due.
            Assert.True(check.Resolve<IScheduleService>().GetSchedule(scheduleId).LastRun >= due);
            // The delivered row is gone; the next run's is kept.
            var stored = await server.Until(s => s.Resolve<IQueueMessageRepository>().GetMany(m => m.QueueName == "schedule-jobs").Select(m => m.ScheduledEnqueue).ToList(), r => r.Count == 1);
            // The one row left is the next run, at the start of the following year, so its year is
            // the current year plus one.
            Assert.Equal(DateTime.UtcNow.Year + 1, stored.Single().Year);
        }

        [Fact]
        public async Task ScheduledBuildThatFellDueWhileStoppedIsCreatedAtOnceAndItsJobStartsTheBuildAgentOfTheLocalProcessCloud()
        {
            // The real build agent folder, so the cloud starts an agent that calls back.
            var project = await server.NewProject(BuildCloudTests.BuildAgentDirectory(), Yaml);
            string correlationId;
            using (var scope = server.Container.BeginLifetimeScope())
            {
                var projects = scope.Resolve<IProjectService>();
                var scheduled = projects.GetProject(project.ProjectId);
                // Setting a crontab on the project gives it a schedule whose queue row carries its
                // ScheduleCorrelationId.
                await projects.UpdateProject(scheduled, new UpdateProjectRequest
                {
                    ProjectId = project.ProjectId, Name = "web", VersionFormat = "1.0.{build}", NextBuildNumber = 1, ScheduleCrontabExpression = "0 0 1 1 *",
                    RepositoryName = scheduled.RepositoryName, RepositoryBranch = "main", Configuration = new BuildConfigurationModel()
                });
                correlationId = scheduled.ScheduleCorrelationId;
            }
            // Its run on the first of January fell due while the server was stopped.
            server.Restart(scope =>
            {
                // The row is found by the correlation id in its properties and made a day overdue.
                scope.Resolve<IQueueMessageRepository>().Get(m => m.Properties.Contains(correlationId)).ScheduledEnqueue = DateTimeOffset.UtcNow.AddDays(-1);
                scope.Resolve<IUnitOfWork>().Commit();
            });

            // A build cloud job for the project appears once the overdue schedule has created the
            // build and its job has gone to the cloud.
            var cloudJob = await server.Until(s => s.Resolve<IBuildCloudJobRepository>().Get(j => j.Build.ProjectId == project.ProjectId), j => j != null);
            var (token, host, agent) = await AgentCall();
            // Other agents may call the shared listener too; calls are dropped until one carries
            // this job's worker id.
            while (token != "token " + cloudJob.WorkerId)
            {
                agent.Dispose();
                (token, host, agent) = await AgentCall();
            }
            // The call is kept open so that its end can be watched after the cancel.
            using var call = agent;

            // The agent reaches the server at localhost, on the listener's own port.
            Assert.Equal("localhost:" + ((IPEndPoint)server.Agents.LocalEndpoint).Port, host);
            using var check = server.Container.BeginLifetimeScope();
            var build = check.Resolve<IBuildService>().GetBuild(cloudJob.BuildId);
            // The project's first build gets version 1.0.1 from its format and build number 1; its
            // job stays "starting" because the call is never answered.
            Assert.Equal(("1.0.1", "starting"), (build.Version, build.Jobs.Single().Job.Status));
            var configuration = await check.Resolve<IBuildJobService>().GetBuildJobConfiguration(build.Jobs.Single());
            // The job's configuration marks it as a scheduled build.
            Assert.Contains(configuration.EnvironmentVariables, v => v.Name == "LANDEDEX_SCHEDULED_BUILD" && v.Value.Value == "True");
            // After the run, the project carries a new correlation id for its next scheduled run.
            Assert.NotEqual(correlationId, check.Resolve<IProjectRepository>().Get(p => p.ProjectId == project.ProjectId).ScheduleCorrelationId);

            // Cancelling the build decommissions its worker, which ends its agent and so its call.
            await check.Resolve<IBuildService>().CancelBuild(build, "Test finished.", false);
            // Until waits for the job's event log entry for decommissioning this worker.
            Assert.NotNull(await server.Until(s => s.Resolve<IEventLogRepository>().Get(e => e.PartitionKey == "BuildJob_" + cloudJob.JobId && e.Message == "Decommissioning worker: " + cloudJob.WorkerId), e => e != null));
            var closed = call.GetStream().ReadAsync(new byte[1]).AsTask();
            Assert.Same(closed, await Task.WhenAny(closed, Task.Delay(10000)));
            // A read of zero bytes within ten seconds means the agent closed the connection.
            Assert.Equal(0, await closed);
        }

        [Fact]
        public async Task JobWhoseAgentNeverReportsIsCancelledAtTheJobStartTimeout()
        {
            // A two-second job start timeout; no one answers the agent's call in this test, so the
            // agent never reports.
            var project = await server.NewProject(BuildCloudTests.BuildAgentDirectory(), Yaml, jobStartTimeoutSeconds: 2);
            Build build;
            string jobId;
            using (var scope = server.Container.BeginLifetimeScope())
            {
                build = await scope.Resolve<IBuildService>().CreateBuild(scope.Resolve<IProjectService>().GetProject(project.ProjectId), null, null, false);
                jobId = build.Jobs.Single().JobId;
            }

            var cancelled = await server.Until(s => s.Resolve<IEventLogRepository>().GetMany(e => e.PartitionKey == "BuildJob_" + jobId && e.Message == "Job has been cancelled").Select(e => e.Details).ToList(),
                d => d.Count > 0);

            // The cancel gives the unavailable cloud as its only reason.
            Assert.Equal(new[] { "Execution cloud is not available." }, cancelled);
            using var check = server.Container.BeginLifetimeScope();
            Assert.Equal(("cancelled", "cancelled"), (check.Resolve<IBuildService>().GetBuild(build.BuildId).Status, check.Resolve<IBuildJobService>().GetJob(jobId).Job.Status));
            // No build cloud job row is left for the cancelled build.
            Assert.Null(check.Resolve<IBuildCloudJobRepository>().Get(j => j.BuildId == build.BuildId));
        }

        [Fact]
        public async Task JobWhoseAgentExitsAtOnceIsStartedAgainThenCancelledAndItsBuildFolderDeleted()
        {
            var agentDirectory = Path.Combine(server.DataDir, "exiting-agent");
            Directory.CreateDirectory(agentDirectory);
            // The agent is a shell script that exits at once with status 0.
            File.WriteAllText(Path.Combine(agentDirectory, "landedex-build-agent"), "#!/bin/sh\nexit 0\n");
            // The owner's read and execute bits let the script be run directly.
            File.SetUnixFileMode(Path.Combine(agentDirectory, "landedex-build-agent"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
            // A capacity of two workers and two provisioning attempts leave room for the job to be
            // started a second time before the cancel.
            var project = await server.NewProject(agentDirectory, Yaml, jobStartTimeoutSeconds: 2, workersCapacity: 2, provisioningAttempts: 2);
            Build build;
            using (var scope = server.Container.BeginLifetimeScope())
            {
                build = await scope.Resolve<IBuildService>().CreateBuild(scope.Resolve<IProjectService>().GetProject(project.ProjectId), null, null, false);
            }
            var jobId = build.Jobs.Single().JobId;

            var cancelled = await server.Until(s => s.Resolve<IEventLogRepository>().GetMany(e => e.PartitionKey == "BuildJob_" + jobId && e.Message == "Job has been cancelled").Select(e => e.Details).ToList(),
                d => d.Count > 0);

            Assert.Equal(new[] { "Execution cloud is not available." }, cancelled);
            using var check = server.Container.BeginLifetimeScope();
            // Two "Provisioning worker" entries show that the worker was provisioned twice.
            Assert.Equal(2, check.Resolve<IEventLogRepository>().GetMany(e => e.PartitionKey == "BuildJob_" + jobId && e.Message.StartsWith("Provisioning worker")).Count());
            // Until polls until the build's bin folder is gone and returns that last check, which
            // is false once the folder is deleted.
            Assert.False(await server.Until(s => Directory.Exists(ProcessWorker.GetBuildBinFolderPath(build.BuildId)), exists => !exists));
        }
    }
}
