using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Autofac;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Server.Tests.Services;
using Landedex.Services;
using Xunit;

namespace Landedex.Server.Tests.Clouds
{
    /// <summary>
    /// Build clouds kept by BuildCloudConfigurationService on the SQLite database of the services'
    /// container; a LocalProcess cloud starts the build agent of 010 (build it first).
    /// </summary>
    public class BuildCloudTests : IClassFixture<ServicesContainer>, IDisposable
    {
        readonly ServicesContainer services;
        readonly int httpPort;
        readonly TcpListener server = new TcpListener(IPAddress.Loopback, 0);

        public BuildCloudTests(ServicesContainer services)
        {
            this.services = services;
            server.Start();
            httpPort = ((IPEndPoint)server.LocalEndpoint).Port;
        }

        public void Dispose()
        {
            server.Stop();
        }

        class Settings : IApplicationSettings
        {
            public Dictionary<string, string> Values = new Dictionary<string, string>();
            public T GetSettings<T>() where T : new() => new T();
            public string GetSetting(string settingName) => Values.TryGetValue(settingName, out var value) ? value : null;
        }

        // The cloud services as Services.Module registers them; the local process cloud gets the
        // server's HTTP port and build manager queue, and no build job service, which its start
        // path does not use.
        ILifetimeScope Scope()
        {
            var settings = new Settings();
            settings.Values["System.HttpPort"] = httpPort.ToString();
            settings.Values["Messaging.BuildManagerQueueName"] = "build-manager";

            return services.Container.BeginLifetimeScope(b =>
            {
                b.RegisterModule<MemoryQueueModule>();
                b.RegisterType<BuildCloudConfigurationService>().As<IBuildCloudConfigurationService>();
                b.RegisterType<LocalProcessBuildCloudService>().Keyed<IBuildCloudService>("LocalProcess")
                    .WithParameter(TypedParameter.From<IApplicationSettings>(settings))
                    .WithParameter(TypedParameter.From<IBuildJobService>(null));
            });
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
            using var scope = Scope();
            await scope.Resolve<IQueueingService>().CreateQueueAsync("build-manager");
            var clouds = scope.Resolve<IBuildCloudConfigurationService>();
            var account = NewAccount(scope);
            await AddProcessCloud(clouds, account, "Process", "Process", BuildAgentDirectory());

            var config = clouds.GetCloudConfiguration(clouds.GetCloudByGroupName(account.AccountId, "Process").BuildCloudId);
            var cloudJob = new BuildCloudJob { WorkerId = Guid.NewGuid().ToString("N"), JobId = "job-1", BuildCloudId = config.BuildCloudId, BuildId = 1 };
            await clouds.GetCloudService(config).ProvisionCloudWorker(cloudJob, default);

            // The agent calls the server it was given, as the job's worker.
            var accept = server.AcceptTcpClientAsync();
            Assert.Same(accept, await Task.WhenAny(accept, Task.Delay(60000)));
            using var agent = await accept;
            var buffer = new byte[4096];
            var request = Encoding.ASCII.GetString(buffer, 0, await agent.GetStream().ReadAsync(buffer));
            Assert.StartsWith("GET /signalr/negotiate?", request);
            Assert.Contains($"Host: localhost:{httpPort}", request);
            Assert.Contains($"Authorization: token {cloudJob.WorkerId}", request);

            await clouds.GetCloudService(config).DecommissionCloudWorker(cloudJob.WorkerId, cloudJob.JobId, config);
            var closed = agent.GetStream().ReadAsync(buffer).AsTask();
            Assert.Same(closed, await Task.WhenAny(closed, Task.Delay(10000)));
            Assert.Equal(0, await closed);
        }

        [Fact]
        public async Task CloudIsFoundByNameOrGroupWithTheNamedCloudFirst()
        {
            using var scope = Scope();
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
