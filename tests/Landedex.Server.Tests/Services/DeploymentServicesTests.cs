/*
 * Exercises the deployment services against the shared server container. Each test opens its own
 * lifetime scope, builds an account, project and environment through NewProject and
 * AddEnvironment, then drives deployments or environment settings through the services. Results
 * are read back in a second scope, so they come from what was committed rather than from the first
 * scope's objects. One test swaps the agents' hub for AgentDeployments to capture the deployments
 * it starts. It also walks the build manager's order of calls: RunDeploymentJob, then Deploy, then
 * CompleteDeploymentJob with the caught exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Landedex.Deploy;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Services;
using Xunit;

namespace Landedex.Server.Tests.Services
{
    public class DeploymentServicesTests : IClassFixture<ServerContainer>
    {
        readonly ServerContainer services;

        public DeploymentServicesTests(ServerContainer services)
        {
            this.services = services;
        }

        // An account with the roles setup gives it, and a project of it.
        static Project NewProject(ILifetimeScope scope)
        {
            // The Guid suffix gives each call a distinct account name, since every test in the
            // class shares one container and its data.
            var account = new Account { Name = "acme-" + Guid.NewGuid().ToString("N"), Created = DateTime.UtcNow };
            scope.Resolve<IAccountRepository>().Add(account);
            var roles = scope.Resolve<IRoleService>();
            // Both system roles are added so a test can later look up the User role by name and
            // give it to a member.
            roles.AddSystemRole(account, RoleService.AdministratorRole);
            roles.AddSystemRole(account, RoleService.UserRole);
            var project = new Project { Account = account, Name = "web", Slug = "web", Created = DateTime.UtcNow };
            scope.Resolve<IProjectRepository>().Add(project);
            // One Commit persists both the account and the project added to the repositories
            // above.
            scope.Resolve<IUnitOfWork>().Commit();
            return project;
        }

        static Task<DeploymentEnvironment> AddEnvironment(ILifetimeScope scope, Account account)
        {
            return scope.Resolve<IDeploymentEnvironmentService>().AddEnvironment(account, new AddEnvironmentRequest
            {
                Name = "production",
                Provider = "Agent",
                Settings = new DeploymentEnvironmentSettingsModel { ProviderSettings = new List<SecurableVariable>(), EnvironmentVariables = new List<SecurableVariable>() }
            });
        }

        [Fact]
        public async Task BuildDeployedToANewEnvironmentIsQueuedForTheBuildManager()
        {
            using var scope = services.Container.BeginLifetimeScope();
            var project = NewProject(scope);
            var environment = await AddEnvironment(scope, project.Account);
            var buildJob = new BuildJob
            {
                Job = new Job { JobId = Guid.NewGuid().ToString("N"), Status = BuildStatus.Success, Created = DateTime.UtcNow },
                Build = new Build { Project = project, Version = "1.0.1", Created = DateTime.UtcNow }
            };
            scope.Resolve<IBuildJobRepository>().Add(buildJob);
            scope.Resolve<IUnitOfWork>().Commit();
            // The first message's properties complete this source; TrySetResult ignores any later
            // message instead of throwing.
            var received = new TaskCompletionSource<IDictionary<string, object>>();
            // The handler is registered before AddDeployment, so the message that call queues for
            // the build manager is not missed.
            scope.Resolve<IQueueingService>().GetQueuePump("build-manager").OnMessageAsync(message =>
            {
                received.TrySetResult(message.Properties);
                return Task.CompletedTask;
            });

            var deployment = await scope.Resolve<IDeploymentService>().AddDeployment(environment, buildJob);

            // A deployment to one environment holds exactly one job, and the queued message must
            // carry that job's id.
            var job = Assert.Single(deployment.Jobs);
            // WaitAsync fails the test with a TimeoutException if no message reaches the queue
            // within ten seconds.
            var operation = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(("StartDeploymentJob", job.JobId), ((string)operation["Operation"], (string)operation["JobId"]));
            // A fresh scope reads the deployment and its job back from storage.
            using var check = services.Container.BeginLifetimeScope();
            var listed = Assert.Single(check.Resolve<IDeploymentService>().GetEnvironmentDeployments(check.Resolve<IDeploymentEnvironmentService>().GetEnvironment(environment.DeploymentEnvironmentId), deployment.DeploymentId, 10));
            Assert.Equal((deployment.DeploymentId, "queued", "1.0.1"), (listed.DeploymentId, listed.Status, listed.Build.Version));
            var queued = check.Resolve<IDeploymentJobService>().GetJob(job.JobId);
            // The deployment job takes the environment's name and starts out queued, like the
            // deployment itself.
            Assert.Equal(("production", "queued"), (queued.Job.Name, queued.Job.Status));
        }

        // The deployment agents' hub: the deployments it is told to start.
        class AgentDeployments : IDeploymentAgentEvents
        {
            /// <summary>
            /// Filled in call order; the test expects exactly one entry.
            /// </summary>
            public readonly List<AgentDeploymentContext> Started = new List<AgentDeploymentContext>();

            public Task StartAgentDeployment(AgentDeploymentContext agentContext)
            {
                Started.Add(agentContext);
                return Task.CompletedTask;
            }
        }

        [Fact]
        public async Task DeploymentThatRunsOutOfTheAccountsTimeoutFailsAfterTheAgentsGetTheCommitTitleAndBody()
        {
            var agents = new AgentDeployments();
            // The instance registered in this child scope replaces the agents' hub only for
            // services resolved from this scope.
            using var scope = services.Container.BeginLifetimeScope(b => b.RegisterInstance(agents).As<IDeploymentAgentEvents>());
            var project = NewProject(scope);
            // A zero-minute timeout makes the deploy give up at once, which the test expects as an
            // OperationCanceledException.
            project.Account.DeploymentTimeoutMinutes = 0;
            var buildJob = new BuildJob
            {
                Job = new Job { JobId = Guid.NewGuid().ToString("N"), Status = BuildStatus.Success, Created = DateTime.UtcNow },
                Build = new Build { Project = project, Version = "1.0.1", Message = "Fix login\n\nThe form posts again.", Created = DateTime.UtcNow }
            };
            scope.Resolve<IBuildJobRepository>().Add(buildJob);
            scope.Resolve<IUnitOfWork>().Commit();
            var deployments = scope.Resolve<IDeploymentService>();
            var deployment = await deployments.AddDeployment(await AddEnvironment(scope, project.Account), buildJob);
            var jobId = deployment.Jobs.Single().JobId;

            // As the build manager runs the job: started, deployed, then completed with what the deploy threw.
            await deployments.RunDeploymentJob(jobId);
            // Record.ExceptionAsync returns what Deploy throws, or null, instead of letting it end
            // the test, so it can be handed to CompleteDeploymentJob.
            var error = await Record.ExceptionAsync(() => scope.Resolve<IDeploymentWorkerService>().Deploy(jobId));
            await deployments.CompleteDeploymentJob(jobId, "failed", error);

            // The agents still received the start, with the commit title and body, before the
            // timeout cut the deploy short.
            var context = Assert.Single(agents.Started);
            Assert.Equal(("Fix login", "The form posts again."), (context.RepositoryCommitMessage, context.RepositoryCommitMessageExtended));
            Assert.IsAssignableFrom<OperationCanceledException>(error);
            using var check = services.Container.BeginLifetimeScope();
            // Completing the job as "failed" leaves the deployment itself with the Failed status.
            Assert.Equal(BuildStatus.Failed, check.Resolve<IDeploymentService>().GetDeployment(deployment.DeploymentId).Status);
        }

        [Fact]
        public async Task EnvironmentsWebhookNotificationKeepsItsSecureUrl()
        {
            using var scope = services.Container.BeginLifetimeScope();
            var project = NewProject(scope);
            // The value is flagged as encrypted; after the round trip through storage, the plain
            // URL must come back through Url.
            var webhook = new WebhookNotificationSettings { SecureUrl = new SecurableValue { Value = "http://localhost:8471/deployed", IsEncrypted = true } };

            var environment = await scope.Resolve<IDeploymentEnvironmentService>().AddEnvironment(project.Account, new AddEnvironmentRequest
            {
                Name = "production",
                Provider = "Agent",
                Settings = new DeploymentEnvironmentSettingsModel
                {
                    ProviderSettings = new List<SecurableVariable>(),
                    EnvironmentVariables = new List<SecurableVariable>(),
                    Notifications = new List<NotificationEntry> { new NotificationEntry { Provider = "Webhook", Settings = webhook } }
                }
            });

            using var check = services.Container.BeginLifetimeScope();
            var environments = check.Resolve<IDeploymentEnvironmentService>();
            // ToModel turns the stored environment back into its settings model; its single
            // notification must come back as webhook settings for the cast to succeed.
            var loaded = (WebhookNotificationSettings)Assert.Single(environments.ToModel(environments.GetEnvironment(environment.DeploymentEnvironmentId)).Settings.Notifications).Settings;
            Assert.Equal("http://localhost:8471/deployed", loaded.Url);
        }

        [Fact]
        public async Task RoleDeniedDeployOnAnEnvironmentStillSeesItButCannotDeployToIt()
        {
            using var scope = services.Container.BeginLifetimeScope();
            var project = NewProject(scope);
            var environment = await AddEnvironment(scope, project.Account);
            var userRole = scope.Resolve<IRoleService>().GetRoles(project.Account).Single(r => r.Name == RoleService.UserRole);
            var user = scope.Resolve<IUserService>().CreateUser("Joe User", "joe-" + Guid.NewGuid().ToString("N") + "@example.com", "pass-1234");
            // The membership ties the user to the account under the User role, which is the role
            // the Deploy denial below targets.
            scope.Resolve<IAccountUserRepository>().Add(new AccountUser { Account = project.Account, User = user, Role = userRole });
            scope.Resolve<IUnitOfWork>().Commit();

            // The environment's settings saved back, in a request of their own, with Deploy denied
            // to the User role.
            using (var update = services.Container.BeginLifetimeScope())
            {
                var environments = update.Resolve<IDeploymentEnvironmentService>();
                var saved = environments.GetEnvironment(environment.DeploymentEnvironmentId);
                var model = environments.ToModel(saved);
                // Single fails the test unless the security descriptor holds exactly one entry for
                // the User role, with exactly one Deploy right.
                model.SecurityDescriptor.RoleAces.Single(a => a.RoleId == userRole.RoleId).AccessRights.Single(r => r.Name == "Deploy").Allowed = false;
                await environments.UpdateEnvironment(saved, new UpdateEnvironmentRequest { Name = saved.Name, Settings = model.Settings, SecurityDescriptor = model.SecurityDescriptor });
            }

            // A request of the user, signed in to the account.
            using var request = services.Container.BeginLifetimeScope();
            // The identity is the account id and user id joined by a bar; once it is authorized,
            // the scope's security context is that user's.
            Assert.True(request.Resolve<IAuthorizationService>().AuthorizeIdentity(project.AccountId + "|" + user.UserId));
            var securityContext = request.Resolve<ISecurityContext>();
            var requestEnvironments = request.Resolve<IDeploymentEnvironmentService>();
            // Without Deploy, the user still sees the environment in the account's list.
            Assert.Equal("production", Assert.Single(requestEnvironments.GetEnvironments(securityContext)).Name);
            // The environment is left out of those offered for the project, since the user cannot
            // deploy to it.
            Assert.Empty(requestEnvironments.GetProjectEnvironments(securityContext, project.ProjectId));
            var stored = requestEnvironments.GetEnvironment(environment.DeploymentEnvironmentId);
            // RequireAccessRight throws UnauthorizedException for the denied right.
            Assert.Throws<UnauthorizedException>(() => securityContext.RequireAccessRight(stored.AccessRights, "Deploy"));
        }
    }
}
