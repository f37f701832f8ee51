using System;
using System.Collections.Generic;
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
            var schedule = new Schedule { Account = account, Name = jobType, IsActive = true, CrontabExpression = "0 0 1 1 *", ScheduleJobType = jobType, ScheduleJobParametersJson = parametersJson, Created = DateTime.UtcNow };
            scope.Resolve<IScheduleRepository>().Add(schedule);
            scope.Resolve<IUnitOfWork>().Commit();

            using var run = server.Container.BeginLifetimeScope();
            var parameters = JsonUtility.Deserialize<Dictionary<string, object>>(schedule.ScheduleJobParametersJson);
            await run.ResolveKeyed<IScheduleJob>(schedule.ScheduleJobType).Run(schedule.ScheduleId, 1, parameters, CancellationToken.None);
            return schedule.ScheduleId;
        }

        [Fact]
        public async Task RetentionPolicyDeletesACompletedBuildOlderThanItsDaysAndKeepsTheNewerAndTheCurrentOnes()
        {
            using var scope = server.Container.BeginLifetimeScope();
            var account = new Account { Name = "retention-" + Guid.NewGuid().ToString("N"), Created = DateTime.UtcNow };
            var project = new Project { Account = account, Name = "web", Slug = "web", Created = DateTime.UtcNow };
            Build Build(int daysAgo) => new Build { Project = project, Version = "1.0." + daysAgo, Status = BuildStatus.Success, Created = DateTimeOffset.UtcNow.AddDays(-daysAgo) };
            // Past the policy's 30 days, within them, and the project's current build.
            var builds = new[] { Build(40), Build(5), Build(50) };
            builds.ToList().ForEach(scope.Resolve<IBuildRepository>().Add);
            scope.Resolve<IProjectRetentionPolicyRepository>().Add(new ProjectRetentionPolicy { Project = project, DeleteBuildsOlderThanDays = 30 });
            scope.Resolve<IUnitOfWork>().Commit();
            project.CurrentBuild = builds[2];
            scope.Resolve<IUnitOfWork>().Commit();

            var scheduleId = await RunSchedule(scope, account, "ExecuteRetentionPolicy", "{}");

            using var check = server.Container.BeginLifetimeScope();
            Assert.Equal(new[] { true, false, false }, builds.Select(b => check.Resolve<IBuildRepository>().Get(s => s.BuildId == b.BuildId).IsDeleted));
            var logged = await server.Until(s => s.Resolve<IEventLogRepository>().GetMany(e => e.PartitionKey == "Schedule_" + scheduleId).Select(e => e.Message + ": " + e.Details).ToList(), l => l.Count > 0);
            Assert.Equal(new[] { "[1] Retention policy executed: Builds deleted: 1, NuGet packages deleted: 0" }, logged);
        }

        [Fact]
        public async Task WelcomeNewAccountsMailsTheOwnerOfAnAccountWithoutProjectsCreatedDaysAgo()
        {
            using var smtpServer = new LocalSmtpServer();
            using var scope = server.Container.BeginLifetimeScope();
            scope.Resolve<ISystemSettingsService>().UpdateEmailSettings(new EmailSystemSettingsModel
            {
                Settings = new EmailSystemSettings { Method = "smtp", NotificationsEmail = "ci@localhost", NotificationsName = "LandeDex CI" },
                SmtpSettings = new SmtpEmailSystemSettings { SmtpHost = "127.0.0.1:" + smtpServer.Port }
            });
            var account = new Account { Name = "welcome-" + Guid.NewGuid().ToString("N"), Plan = new Plan { PlanId = "free-" + Guid.NewGuid().ToString("N"), Name = "Free" }, Created = DateTime.UtcNow.AddDays(-3) };
            scope.Resolve<IAccountRepository>().Add(account);
            var owner = scope.Resolve<IUserService>().CreateUser("Ann Smith", "ann-" + Guid.NewGuid().ToString("N") + "@example.com", "pass-1234");
            scope.Resolve<IAccountUserRepository>().Add(new AccountUser { Account = account, User = owner, Role = scope.Resolve<IRoleService>().AddSystemRole(account, RoleService.AdministratorRole), IsOwner = true });
            scope.Resolve<IUnitOfWork>().Commit();

            await RunSchedule(scope, account, "WelcomeNewAccounts", "{\"fromEmail\": \"welcome@localhost\", \"fromName\": \"LandeDex Team\", \"daysAgo\": 3}");

            var message = await smtpServer.Received;
            Assert.Equal(owner.Email, message.To.Mailboxes.Single().Address);
            Assert.Equal("welcome@localhost", message.From.Mailboxes.Single().Address);
            Assert.Contains("Hi Ann,", message.HtmlBody);
        }
    }
}
