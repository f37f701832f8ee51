/*
 * Runs first-time setup through ISetupService in one scope, then checks from a second scope what
 * it persisted. The admin must be able to sign in with the given password and own the system
 * account under the System Administrator role. The account must hold three roles, and the build
 * environment, application URL and cloud list must hold their setup values.
 */
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Landedex.Services;
using Xunit;

namespace Landedex.Server.Tests.Services
{
    public class SetupServiceTests : IClassFixture<ServerContainer>
    {
        readonly ServerContainer services;

        public SetupServiceTests(ServerContainer services)
        {
            this.services = services;
        }

        [Fact]
        public async Task AdminAccountIsCreatedWithItsOwnerAndBuildEnvironment()
        {
            using var scope = services.Container.BeginLifetimeScope();
            var user = await scope.Resolve<ISetupService>().CreateAdminAccount("http://localhost:8080", "Ann Admin", "admin@example.com", "adm1n-pass", false);

            using var check = services.Container.BeginLifetimeScope();
            // VerifyUser with the same email and password returns the created user, so the
            // password was stored in a form that verifies.
            Assert.Equal(user.UserId, check.Resolve<IUserService>().VerifyUser("admin@example.com", "adm1n-pass").UserId);
            var membership = check.Resolve<IUserService>().GetSystemAccountMembership(user.UserId);
            Assert.Equal(("LandeDex", "on_premise", "System Administrator", true), (membership.Account.Name, membership.Account.PlanId, membership.Role.Name, membership.IsOwner));
            // Role names are compared in the order GetRoles returns them.
            Assert.Equal(new[] { "Administrator", "System Administrator", "User" }, check.Resolve<IRoleService>().GetRoles(membership.Account).Select(r => r.Name));

            var settings = check.Resolve<ISystemSettingsService>();
            var buildEnvironment = settings.GetBuildEnvironmentSettings();
            Assert.Equal(("system-artifacts", "Process", "Linux"), (buildEnvironment.ArtifactStorage, buildEnvironment.BuildCloudName, buildEnvironment.DefaultBuildWorkerImageName));
            Assert.Equal("http://localhost:8080", settings.GetGeneralSettings().ApplicationUrl);
            Assert.Equal(new[] { "Docker", "Process" }, check.Resolve<IBuildCloudConfigurationService>().GetCloudNames(membership.Account).Select(c => c.Name));
        }
    }
}
