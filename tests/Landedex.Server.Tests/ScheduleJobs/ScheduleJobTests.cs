/*
 * Runs each scheduled job against the server container that all this class's tests share, and
 * checks what the job did to the database, the files, the mail or the GitHub calls. Each test
 * seeds rows in one lifetime scope and commits them. RunSchedule then stores a Schedule and runs
 * its job the way the scheduler would, and the test reads the results back in yet another scope.
 * Every account name carries a new Guid, so rows from earlier tests in the shared database never
 * match. Mail tests await a LocalSmtpServer, and the GitHub test answers the job's API call from a
 * LocalHttpListener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Services;
using Xunit;

namespace Landedex.Server.Tests.ScheduleJobs
{
    /// <summary>
    /// xUnit builds a single ServerContainer for the whole class, so every test here writes to the
    /// same SQLite database and data folder.
    /// </summary>
    public class ScheduleJobTests : IClassFixture<ServerContainer>
    {
        readonly ServerContainer server;

        public ScheduleJobTests(ServerContainer server)
        {
            this.server = server;
        }

        // A schedule of the account, stored, and run as the scheduler runs it when it is due: its
        // job resolved by its key in a scope of its own, with the schedule's parameters.
        async Task<int> RunSchedule(ILifetimeScope scope, Account account, string jobType, string parametersJson)
        {
            // The crontab only matches midnight on the first of January, so the test runs the job
            // itself instead of waiting for the schedule to come due.
            var schedule = new Schedule { Account = account, Name = jobType, IsActive = true, CrontabExpression = "0 0 1 1 *", ScheduleJobType = jobType, ScheduleJobParametersJson = parametersJson, Created = DateTime.UtcNow };
            scope.Resolve<IScheduleRepository>().Add(schedule);
            // The schedule is committed before its ScheduleId is read, and that id is both passed
            // to Run and returned.
            scope.Resolve<IUnitOfWork>().Commit();

            // The job is resolved in a scope separate from the seeding scope, so its services and
            // repositories are its own.
            using var run = server.Container.BeginLifetimeScope();
            // The parameters come from the stored JSON, so "{}" gives the job an empty dictionary.
            var parameters = JsonUtility.Deserialize<Dictionary<string, object>>(schedule.ScheduleJobParametersJson);
            await run.ResolveKeyed<IScheduleJob>(schedule.ScheduleJobType).Run(schedule.ScheduleId, 1, parameters, CancellationToken.None);
            // Returning the id lets a test find the job's event log entries under the partition
            // key "Schedule_" plus this id.
            return schedule.ScheduleId;
        }

        [Fact]
        public async Task RetentionPolicyDeletesACompletedBuildOlderThanItsDaysAndKeepsTheNewerAndTheCurrentOnes()
        {
            using var scope = server.Container.BeginLifetimeScope();
            var account = new Account { Name = "retention-" + Guid.NewGuid().ToString("N"), Created = DateTime.UtcNow };
            var project = new Project { Account = account, Name = "web", Slug = "web", Created = DateTime.UtcNow };

            // Each build is dated daysAgo days back, and its version carries that number so that
            // no two builds share a version.
            Build Build(int daysAgo)
            {
                return new Build { Project = project, Version = "1.0." + daysAgo, Status = BuildStatus.Success, Created = DateTimeOffset.UtcNow.AddDays(-daysAgo) };
            }

            // Past the policy's 30 days, within them, and the project's current build.
            var builds = new[] { Build(40), Build(5), Build(50) };
            builds.ToList().ForEach(scope.Resolve<IBuildRepository>().Add);
            scope.Resolve<IProjectRetentionPolicyRepository>().Add(new ProjectRetentionPolicy { Project = project, DeleteBuildsOlderThanDays = 30 });
            scope.Resolve<IUnitOfWork>().Commit();
            // The 50-day build is past the policy's 30 days, but as the current build it must
            // survive, so the assertion below expects it kept.
            project.CurrentBuild = builds[2];
            scope.Resolve<IUnitOfWork>().Commit();

            var scheduleId = await RunSchedule(scope, account, "ExecuteRetentionPolicy", "{}");

            using var check = server.Container.BeginLifetimeScope();
            // Each build is read in the fresh scope: the 40-day build is flagged deleted, and the
            // 5-day build and the current one are not.
            Assert.Equal(new[] { true, false, false }, builds.Select(b => check.Resolve<IBuildRepository>().Get(s => s.BuildId == b.BuildId).IsDeleted));
            // The log entry can arrive after Run returns, so Until polls every 200 ms for up to 60
            // s. If time runs out it returns the last, empty read, and the Equal below fails
            // instead of hanging.
            var logged = await server.Until(s => s.Resolve<IEventLogRepository>().GetMany(e => e.PartitionKey == "Schedule_" + scheduleId).Select(e => e.Message + ": " + e.Details).ToList(), l => l.Count > 0);
            // Only the 40-day build is counted, and no NuGet packages exist to delete.
            Assert.Equal(new[] { "[1] Retention policy executed: Builds deleted: 1, NuGet packages deleted: 0" }, logged);
        }

        [Fact]
        public async Task WelcomeNewAccountsMailsTheOwnerOfAnAccountWithoutProjectsCreatedDaysAgo()
        {
            using var smtpServer = new LocalSmtpServer();
            using var scope = server.Container.BeginLifetimeScope();
            // The server's email settings are pointed at the local SMTP server, so the job's mail
            // arrives in Received.
            smtpServer.SetServerEmailSettings(scope);
            // The account was created 3 days ago, which matches the job's daysAgo parameter of 3.
            // It has no projects, which is what this job picks out.
            var account = new Account { Name = "welcome-" + Guid.NewGuid().ToString("N"), Plan = new Plan { PlanId = "free-" + Guid.NewGuid().ToString("N"), Name = "Free" }, Created = DateTime.UtcNow.AddDays(-3) };
            scope.Resolve<IAccountRepository>().Add(account);
            var owner = scope.Resolve<IUserService>().CreateUser("Ann Smith", "ann-" + Guid.NewGuid().ToString("N") + "@example.com", "pass-1234");
            // The job mails the account's owner, so the user is linked as owner with the
            // administrator role.
            scope.Resolve<IAccountUserRepository>().Add(new AccountUser { Account = account, User = owner, Role = scope.Resolve<IRoleService>().AddSystemRole(account, RoleService.AdministratorRole), IsOwner = true });
            scope.Resolve<IUnitOfWork>().Commit();

            await RunSchedule(scope, account, "WelcomeNewAccounts", "{\"fromEmail\": \"welcome@localhost\", \"fromName\": \"LandeDex Team\", \"daysAgo\": 3}");

            var message = await smtpServer.Received;
            Assert.Equal(owner.Email, message.To.Mailboxes.Single().Address);
            Assert.Equal("welcome@localhost", message.From.Mailboxes.Single().Address);
            // The greeting uses the first word of the owner's full name, "Ann Smith".
            Assert.Contains("Hi Ann,", message.HtmlBody);
        }

        [Fact]
        public async Task PurgeDeletedBuildsRemovesADeletedBuildWithItsArtifactFileAndKeepsTheOthers()
        {
            using var scope = server.Container.BeginLifetimeScope();
            var project = new Project { Account = new Account { Name = "purge-" + Guid.NewGuid().ToString("N"), Created = DateTime.UtcNow }, Name = "web", Slug = "web", Created = DateTime.UtcNow };

            Build Build(bool deleted)
            {
                // The version is "1.0.True" or "1.0.False", so the two builds differ.
                return new Build { Project = project, Version = "1.0." + deleted, Status = BuildStatus.Success, IsDeleted = deleted, Created = DateTimeOffset.UtcNow };
            }

            var builds = new[] { Build(true), Build(false) };
            var job = new BuildJob { Job = new Job { JobId = Guid.NewGuid().ToString("N"), Status = BuildStatus.Success, Created = DateTimeOffset.UtcNow }, ArtifactsStoragePath = "purge" };
            job.Artifacts.Add(new Artifact { FileName = "app.zip", Name = "app", Type = "Zip", Created = DateTimeOffset.UtcNow });
            builds[0].Jobs.Add(job);
            builds.ToList().ForEach(scope.Resolve<IBuildRepository>().Add);
            scope.Resolve<IUnitOfWork>().Commit();
            // The fixture configures the system artifact storage as the file system under
            // DataDir/artifacts, and the job's ArtifactsStoragePath "purge" puts its file below
            // that.
            var file = Path.Combine(server.DataDir, "artifacts", "purge", "app.zip");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "zip");

            await RunSchedule(scope, project.Account, "PurgeDeletedBuilds", "{}");

            using var check = server.Container.BeginLifetimeScope();
            // The deleted build is no longer found at all, while the kept build still is.
            Assert.Equal(new[] { false, true }, builds.Select(b => check.Resolve<IBuildRepository>().Get(s => s.BuildId == b.BuildId) != null));
            // Purging the deleted build also removed its job's artifact file.
            Assert.False(File.Exists(file));
        }

        [Fact]
        public async Task ExpiringTrialAccountsMailsTheOwnerOfATrialEndingInItsDaysAndLeavesAnEndedTrialAsItIs()
        {
            using var smtpServer = new LocalSmtpServer();
            using var scope = server.Container.BeginLifetimeScope();
            smtpServer.SetServerEmailSettings(scope);

            Account Trial(int daysLeft)
            {
                // PlanEnd is daysLeft days from now, so a negative value gives a trial that has
                // already ended.
                return new Account { Name = "trial-" + Guid.NewGuid().ToString("N"), PlanStatus = PlanStatus.Trial, PlanEnd = DateTimeOffset.UtcNow.AddDays(daysLeft), Created = DateTime.UtcNow };
            }

            // The 3-day trial falls within the job's daysBefore of 3, and the trial that ended
            // yesterday does not.
            var (ending, ended) = (Trial(3), Trial(-1));
            scope.Resolve<IAccountRepository>().Add(ending);
            scope.Resolve<IAccountRepository>().Add(ended);
            var owner = scope.Resolve<IUserService>().CreateUser("Ann Smith", "ann-" + Guid.NewGuid().ToString("N") + "@example.com", "pass-1234");
            // Only the ending trial has an owner, so the single message received must be for it.
            scope.Resolve<IAccountUserRepository>().Add(new AccountUser { Account = ending, User = owner, Role = scope.Resolve<IRoleService>().AddSystemRole(ending, RoleService.AdministratorRole), IsOwner = true });
            scope.Resolve<IUnitOfWork>().Commit();

            await RunSchedule(scope, ending, "ExpiringTrialAccounts", "{\"fromEmail\": \"sales@localhost\", \"fromName\": \"LandeDex Sales\", \"daysBefore\": 3}");

            var message = await smtpServer.Received;
            Assert.Equal((owner.Email, "Your LandeDex trial ends in 3 days"), (message.To.Mailboxes.Single().Address, message.Subject));
            Assert.Contains($"The trial of your account {ending.Name} ends on ", message.TextBody);
            using var check = server.Container.BeginLifetimeScope();
            // The ended trial is read back still marked Trial, so the job left its status alone.
            Assert.Equal(PlanStatus.Trial, check.Resolve<IAccountRepository>().Get(a => a.AccountId == ended.AccountId).PlanStatus);
        }

        [Fact]
        public async Task GitHubTeamsCleanupRemovesTheTeamsGitHubNoLongerListsForTheAccount()
        {
            using var gitHub = new LocalHttpListener();
            // The variable is process-wide and stays set after the test. It sends the job's GitHub
            // API calls to the local listener.
            Environment.SetEnvironmentVariable("LANDEDEX_GITHUB_API_URL", gitHub.Url);
            using var scope = server.Container.BeginLifetimeScope();
            var account = new Account { Name = "teams-" + Guid.NewGuid().ToString("N"), Created = DateTime.UtcNow };
            scope.Resolve<IAccountRepository>().Add(account);
            // Both teams map to the same user role, so they differ only in their team id.
            var role = scope.Resolve<IRoleService>().AddSystemRole(account, RoleService.UserRole);
            var kept = new GitHubTeam { Account = account, TeamId = 7, TeamName = "acme/devs", Role = role, Created = DateTimeOffset.UtcNow };
            var gone = new GitHubTeam { Account = account, TeamId = 8, TeamName = "acme/old", Role = role, Created = DateTimeOffset.UtcNow };
            scope.Resolve<IGitHubTeamRepository>().Add(kept);
            scope.Resolve<IGitHubTeamRepository>().Add(gone);
            scope.Resolve<IUnitOfWork>().Commit();
            // The account's GitHub token is stored, and the job must send it with its request.
            scope.Resolve<IGitHubService>().UpdateAuthorization(account, "gh-token");

            // The listener answers with a list holding only team 7, and the task completes with
            // the request it got.
            var teams = gitHub.Answer(200, "[{\"id\":7,\"name\":\"devs\",\"organization\":{\"id\":1,\"login\":\"acme\"}}]");
            await RunSchedule(scope, account, "GitHubTeamsCleanup", "{}");

            using var check = server.Container.BeginLifetimeScope();
            Assert.NotNull(check.Resolve<IGitHubTeamRepository>().Get(t => t.GitHubTeamId == kept.GitHubTeamId));
            Assert.Null(check.Resolve<IGitHubTeamRepository>().Get(t => t.GitHubTeamId == gone.GitHubTeamId));
            // The job asked for /user/teams with the stored token in the Authorization header, in
            // the form "token gh-token".
            Assert.Equal("/user/teams token gh-token", (await teams).Path + " " + (await teams).Authorization);
        }
    }
}
