using System.Diagnostics;
using System.Runtime.InteropServices;
using Autofac;
using Landedex.Configuration;
using Landedex.Repositories;
using Landedex.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Landedex.Server
{
    /// <summary>
    /// The server's start: the services of the first commit's modules on the on-premise SQLite
    /// database, with the build manager and the scheduler running until the process is stopped.
    /// The web host that calls the services is not part of it.
    /// </summary>
    public static class Program
    {
        public static async Task Main()
        {
            Trace.Listeners.Add(new ConsoleTraceListener());

            using var container = BuildContainer(Configuration().Build());
            MigrateDatabase(container);
            await Start(container);

            var stopped = new TaskCompletionSource();
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
            await stopped.Task;
            Trace.TraceInformation("[Server] Stopped");

            void Stop(PosixSignalContext context)
            {
                context.Cancel = true;
                stopped.TrySetResult();
            }
        }

        /// <summary>
        /// appsettings.json beside the program, then appsettings.production.json there, then the
        /// same two files in /etc/opt/landedex/server (Windows: %LOCALAPPDATA%\LandeDex\Server).
        /// </summary>
        public static IConfigurationBuilder Configuration()
        {
            return new ConfigurationBuilder().ConfigureJsonSettings("Production", "Server", "server");
        }

        public static IContainer BuildContainer(IConfiguration configuration)
        {
            var builder = new ContainerBuilder();
            builder.RegisterInstance(configuration).As<IConfiguration>();
            builder.RegisterInstance(LoggerFactory.Create(logging => logging.AddConsole())).As<ILoggerFactory>();
            builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>));
            builder.RegisterType<ServerEvents>()
                .As<IBuildJobEvents>().As<IHostAgentEvents>().As<IAgentEvents>().As<IAccountEvents>().As<IProjectEvents>()
                .As<IDeploymentJobEvents>().As<IDeploymentEnvironmentEvents>().As<IDeploymentAgentEvents>()
                .SingleInstance();

            builder.RegisterModule<Landedex.Configuration.Module>();
            builder.RegisterModule<Landedex.Services.Module>();
            builder.RegisterModule<Landedex.ScheduleJobs.Module>();
            builder.RegisterModule<MemoryQueueModule>();
            builder.RegisterModule<MemoryCacheModule>();
            builder.RegisterModule<Landedex.DataAccess.Module>();
            builder.RegisterModule<Landedex.DataAccess.SQLite.Module>();
            builder.RegisterType<Landedex.Azure.Services.JobDetailsStorageService>().Keyed<IJobDetailsStorageService>("cloud");
            builder.RegisterType<Landedex.Azure.Services.EventLogStorageService>().Keyed<IEventLogStorageService>("cloud");
            builder.RegisterModule<Landedex.Deploy.Aws.IoC.ProvidersModule>();
            builder.RegisterModule<Landedex.Deploy.Azure.IoC.ProvidersModule>();
            builder.RegisterModule<Landedex.Deploy.BinTray.IoC.ProvidersModule>();
            builder.RegisterModule<Landedex.Deploy.Ftp.IoC.ProvidersModule>();
            builder.RegisterModule<Landedex.Deploy.NuGet.IoC.ProvidersModule>();
            builder.RegisterModule<Landedex.Deploy.WebDeploy.IoC.ProvidersModule>();
            builder.RegisterModule<Landedex.Deploy.Webhook.Module>();
            return builder.Build();
        }

        /// <summary>
        /// Brings the database up to date with the SQLite provider's migrations, as the migrator
        /// does; a new database file is created by them.
        /// </summary>
        public static void MigrateDatabase(IContainer container)
        {
            using var scope = container.BeginLifetimeScope();
            scope.Resolve<IDatabaseFactory>().GetContext().Database.Migrate();
        }

        public static async Task Start(IContainer container)
        {
            await container.Resolve<IBuildManager>().Start();
            await container.Resolve<IScheduler>().Start();
        }
    }
}
