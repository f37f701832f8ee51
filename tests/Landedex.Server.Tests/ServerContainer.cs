using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Autofac;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Services;
using Microsoft.Extensions.Configuration;

namespace Landedex.Server.Tests
{
    /// <summary>
    /// The server's container as its start makes it: its configuration (the shipped
    /// appsettings.json, with a new data folder and the tests' port as the server URL the build
    /// agents get), its modules and the migrations, on a new SQLite file. Without the build
    /// manager running, its queue is made for the messages the services send it. The system
    /// account holds the system artifact storage, as setup makes it.
    /// </summary>
    public class ServerContainer : IDisposable
    {
        public readonly string DataDir = Path.Combine(Path.GetTempPath(), "landedex-server-" + Guid.NewGuid().ToString("N"));
        public readonly TcpListener Agents = new TcpListener(IPAddress.Loopback, 0);
        public IContainer Container;

        readonly IConfiguration configuration;

        public ServerContainer() : this(false)
        {
        }

        protected ServerContainer(bool start)
        {
            Agents.Start();
            configuration = Program.Configuration().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["LandeDex:System:DataDir"] = DataDir,
                ["LandeDex:System:HttpPort"] = ((IPEndPoint)Agents.LocalEndpoint).Port.ToString()
            }).Build();
            Container = Program.BuildContainer(configuration);
            Program.MigrateDatabase(Container);
            if (start)
            {
                Program.Start(Container).Wait();
            }
            else
            {
                Container.Resolve<IQueueingService>().CreateQueueAsync(Container.Resolve<IApplicationSettings>().GetSetting("Messaging.BuildManagerQueueName")).Wait();
            }

            using var scope = Container.BeginLifetimeScope();
            var system = new Account { Name = "system", IsAdmin = true, Created = DateTime.UtcNow };
            scope.Resolve<IAccountRepository>().Add(system);
            scope.Resolve<IUnitOfWork>().Commit();
            scope.Resolve<IArtifactStorageConfigurationService>().AddStorage(system, new AddArtifactStorageConfigurationRequest
            {
                Name = "system-artifacts",
                StorageType = "FileSystem",
                Settings = new ArtifactStorageSettingsFileSystem { Path = Path.Combine(DataDir, "artifacts") }
            });
            var systemSettings = scope.Resolve<ISystemSettingsService>();
            var buildEnvironment = systemSettings.GetBuildEnvironmentSettings();
            buildEnvironment.ArtifactStorage = "system-artifacts";
            systemSettings.UpdateBuildEnvironmentSettings(buildEnvironment);
        }

        /// <summary>
        /// The server stopped and started again on the same data folder; what the test does while
        /// it is stopped goes to the database before the start.
        /// </summary>
        public void Restart(Action<ILifetimeScope> whileStopped)
        {
            Container.Dispose();
            Container = Program.BuildContainer(configuration);
            Program.MigrateDatabase(Container);
            using (var scope = Container.BeginLifetimeScope())
            {
                whileStopped(scope);
            }
            Program.Start(Container).Wait();
        }

        /// <summary>
        /// Reads in a new scope until the value is done, for what the build manager does after a
        /// message and the event log writes a moment later.
        /// </summary>
        public async Task<T> Until<T>(Func<ILifetimeScope, T> read, Func<T, bool> done)
        {
            var stopwatch = Stopwatch.StartNew();
            while (true)
            {
                using (var scope = Container.BeginLifetimeScope())
                {
                    var value = read(scope);
                    if (done(value) || stopwatch.Elapsed > TimeSpan.FromSeconds(60))
                    {
                        return value;
                    }
                }
                await Task.Delay(200);
            }
        }

        public void Dispose()
        {
            Container.Dispose();
            Agents.Stop();
            if (Directory.Exists(DataDir))
            {
                Directory.Delete(DataDir, true);
            }
        }
    }
}
