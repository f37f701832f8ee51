/*
 * Tests how IBuildCloudConfigurationService finds an account's LocalProcess clouds by name or by
 * group name, on the shared SQLite database of ServerContainer. Every test gets a new account,
 * adds clouds through AddCloud, and compares the order of cloud names a lookup returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Services;
using Xunit;

namespace Landedex.Server.Tests.Clouds
{
    /// <summary>
    /// Build clouds kept by BuildCloudConfigurationService on the SQLite database of the server's
    /// container.
    /// </summary>
    public class BuildCloudTests : IClassFixture<ServerContainer>
    {
        readonly ServerContainer services;

        public BuildCloudTests(ServerContainer services)
        {
            this.services = services;
        }

        static Account NewAccount(ILifetimeScope scope)
        {
            // A unique name per call keeps the accounts of tests that share the database apart.
            var account = new Account { Name = "clouds-" + Guid.NewGuid().ToString("N"), AllowCustomBuildEnvironment = true, Created = DateTime.UtcNow };
            scope.Resolve<IAccountRepository>().Add(account);
            scope.Resolve<IUnitOfWork>().Commit();
            return account;
        }

        static Task AddProcessCloud(IBuildCloudConfigurationService clouds, Account account, string name, string groupName)
        {
            // All clouds get identical settings and a capacity of 2; only the name and the group
            // differ.
            return clouds.AddCloud(account, new AddBuildCloudConfigurationRequest
            {
                Name = name,
                CloudType = BuildCloudType.LocalProcess,
                GroupName = groupName,
                WorkersCapacity = 2,
                Settings = new BuildCloudConfigurationSettings
                {
                    CloudSettings = new BuildCloudLocalProcessSettings
                    {
                        General = new BuildCloudLocalProcessSettings.GeneralSettings
                        {
                            ProjectBuildsDirectory = Path.Combine(Path.GetTempPath(), "landedex-cloud-builds")
                        }
                    }
                }
            });
        }

        internal static string BuildAgentDirectory()
        {
            // Walks up from the test binaries until a folder named Landedex.BuildAgent.Service is
            // found, then returns that folder's Debug net48 output.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "Landedex.BuildAgent.Service")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "Landedex.BuildAgent.Service", "bin", "Debug", "net48");
        }

        [Fact]
        public async Task CloudIsFoundByNameOrGroupWithTheNamedCloudFirst()
        {
            using var scope = services.Container.BeginLifetimeScope();
            var clouds = scope.Resolve<IBuildCloudConfigurationService>();
            var account = NewAccount(scope);
            // The group field holds a comma-separated list; this cloud belongs to both Linux and
            // Fast.
            await AddProcessCloud(clouds, account, "linux-1", "Linux, Fast");
            await AddProcessCloud(clouds, account, "Linux", null);
            await AddProcessCloud(clouds, account, "linux-2", "linux");
            await AddProcessCloud(clouds, account, "windows", "Windows");
            // This cloud belongs to another account, so no lookup for the first account may return
            // it.
            await AddProcessCloud(clouds, NewAccount(scope), "linux-3", "Linux");

            // The lookup for "LINUX" matches regardless of case. It returns the cloud named Linux
            // first, then linux-1 and linux-2 by group, and leaves out windows and the other
            // account's cloud.
            Assert.Equal(new[] { "Linux", "linux-1", "linux-2" }, clouds.GetCloudsByGroupName(account.AccountId, "LINUX").Select(c => c.Name));

            // The single-cloud lookup returns the named cloud Linux, and that is the one deleted.
            await clouds.DeleteCloud(account, clouds.GetCloudByGroupName(account.AccountId, "linux").BuildCloudId);
            // With the named cloud gone, the group lookup falls to linux-1.
            Assert.Equal("linux-1", clouds.GetCloudByGroupName(account.AccountId, "Linux").Name);
        }
    }
}
