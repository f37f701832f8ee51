using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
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
    /// container; a LocalProcess cloud starts the build agent of 010 (build it first).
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
            var account = new Account { Name = "clouds-" + Guid.NewGuid().ToString("N"), AllowCustomBuildEnvironment = true, Created = DateTime.UtcNow };
            scope.Resolve<IAccountRepository>().Add(account);
            scope.Resolve<IUnitOfWork>().Commit();
            return account;
        }

        static Task AddProcessCloud(IBuildCloudConfigurationService clouds, Account account, string name, string groupName, string agentDirectory = null)
        {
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
                            BuildAgentDirectory = agentDirectory,
                            ProjectBuildsDirectory = Path.Combine(Path.GetTempPath(), "landedex-cloud-builds")
                        }
                    }
                }
            });
        }

        internal static string BuildAgentDirectory()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "010_LandedexBuildAgentService")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "010_LandedexBuildAgentService", "bin", "Debug", "net48");
        }

        [Fact]
        public async Task LocalProcessCloudStartsTheBuildAgentForTheJobAndDecommissionEndsIt()
        {
            using var scope = services.Container.BeginLifetimeScope();
            var clouds = scope.Resolve<IBuildCloudConfigurationService>();
            var account = NewAccount(scope);
            await AddProcessCloud(clouds, account, "Process", "Process", BuildAgentDirectory());

            var config = clouds.GetCloudConfiguration(clouds.GetCloudByGroupName(account.AccountId, "Process").BuildCloudId);
            var cloudJob = new BuildCloudJob { WorkerId = Guid.NewGuid().ToString("N"), JobId = "job-1", BuildCloudId = config.BuildCloudId, BuildId = 1 };
            await clouds.GetCloudService(config).ProvisionCloudWorker(cloudJob, default);

            // The agent calls the server it was given, as the job's worker.
            var accept = services.Agents.AcceptTcpClientAsync();
            Assert.Same(accept, await Task.WhenAny(accept, Task.Delay(60000)));
            using var agent = await accept;
            var buffer = new byte[4096];
            var request = Encoding.ASCII.GetString(buffer, 0, await agent.GetStream().ReadAsync(buffer));
            Assert.StartsWith("GET /signalr/negotiate?", request);
            Assert.Contains($"Host: localhost:{((IPEndPoint)services.Agents.LocalEndpoint).Port}", request);
            Assert.Contains($"Authorization: token {cloudJob.WorkerId}", request);

            await clouds.GetCloudService(config).DecommissionCloudWorker(cloudJob.WorkerId, cloudJob.JobId, config);
            var closed = agent.GetStream().ReadAsync(buffer).AsTask();
            Assert.Same(closed, await Task.WhenAny(closed, Task.Delay(10000)));
            Assert.Equal(0, await closed);
        }

        [Fact]
        public async Task CloudIsFoundByNameOrGroupWithTheNamedCloudFirst()
        {
            using var scope = services.Container.BeginLifetimeScope();
            var clouds = scope.Resolve<IBuildCloudConfigurationService>();
            var account = NewAccount(scope);
            await AddProcessCloud(clouds, account, "linux-1", "Linux, Fast");
            await AddProcessCloud(clouds, account, "Linux", null);
            await AddProcessCloud(clouds, account, "linux-2", "linux");
            await AddProcessCloud(clouds, account, "windows", "Windows");
            await AddProcessCloud(clouds, NewAccount(scope), "linux-3", "Linux");

            Assert.Equal(new[] { "Linux", "linux-1", "linux-2" }, clouds.GetCloudsByGroupName(account.AccountId, "LINUX").Select(c => c.Name));

            await clouds.DeleteCloud(account, clouds.GetCloudByGroupName(account.AccountId, "linux").BuildCloudId);
            Assert.Equal("linux-1", clouds.GetCloudByGroupName(account.AccountId, "Linux").Name);
        }
    }
}
