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
            await RequeuePendingRuns(container);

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

        /// <summary>
        /// The in-process queue keeps no message across a restart, so the delayed messages the
        /// database records are sent again: each active schedule's next run (one with none is
        /// scheduled from now) and each project's next scheduled build. A run that fell due while
        /// the server was stopped is delivered at once.
        /// </summary>
        public static async Task RequeuePendingRuns(IContainer container)
        {
            using var scope = container.BeginLifetimeScope();
            var settings = scope.Resolve<IApplicationSettings>();
            var queue = scope.Resolve<IQueueingService>();
            foreach (var schedule in scope.Resolve<IScheduleRepository>().GetMany(s => s.IsActive).ToList())
            {
                if (schedule.CorrelationId == null || schedule.NextRun == null)
                {
                    await scope.Resolve<IScheduleService>().UpdateSchedule(schedule, DateTime.UtcNow);
                    continue;
                }
                await queue.SendMessageAsync(settings.GetSetting("Messaging.ScheduleJobsQueueName"), false, null,
                    new Dictionary<string, object> { { "ScheduleId", schedule.ScheduleId }, { "CorrelationId", schedule.CorrelationId } },
                    null, schedule.NextRun.Value.UtcDateTime);
            }
            foreach (var project in scope.Resolve<IProjectRepository>().GetMany(p => p.ScheduleCorrelationId != null && p.ScheduleCorrelationId.Contains("|") && !p.IsDeleted).ToList())
            {
                var nextRun = DateTime.Parse(project.ScheduleCorrelationId.Split('|').Last()).ToUniversalTime();
                await queue.SendMessageAsync(settings.GetSetting("Messaging.BuildManagerQueueName"), false, null,
                    new Dictionary<string, object> { { "Operation", "StartScheduledBuild" }, { "ProjectId", project.ProjectId }, { "ScheduleCorrelationId", project.ScheduleCorrelationId } },
                    null, nextRun);
            }
        }

        public static async Task Start(IContainer container)
        {
            await container.Resolve<IBuildManager>().Start();
            await container.Resolve<IScheduler>().Start();
        }
    }
}
