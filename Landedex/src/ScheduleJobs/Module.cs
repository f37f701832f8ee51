/*
 * Registers every schedule job with Autofac under a string key, so the scheduler can resolve the
 * matching IScheduleJob by name.
 */
using System.Net.Http;
using Landedex.Services;
using Autofac;

namespace Landedex.ScheduleJobs
{
    public class Module : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Each key repeats the class name, and a new job must be added here to be resolvable.
            builder.RegisterType<WelcomeNewAccounts>().Keyed<IScheduleJob>("WelcomeNewAccounts");
            builder.RegisterType<ExpiringTrialAccounts>().Keyed<IScheduleJob>("ExpiringTrialAccounts");
            builder.RegisterType<GitHubTeamsCleanup>().Keyed<IScheduleJob>("GitHubTeamsCleanup");
            builder.RegisterType<ExecuteRetentionPolicy>().Keyed<IScheduleJob>("ExecuteRetentionPolicy");
            builder.RegisterType<PurgeDeletedBuilds>().Keyed<IScheduleJob>("PurgeDeletedBuilds");
            builder.RegisterType<DeleteOldArtifacts>().Keyed<IScheduleJob>("DeleteOldArtifacts");
            builder.RegisterType<PurgeDeletedArtifacts>().Keyed<IScheduleJob>("PurgeDeletedArtifacts");
            builder.RegisterType<CountRunningBuildJobs>().Keyed<IScheduleJob>("CountRunningBuildJobs");
        }
    }
}
