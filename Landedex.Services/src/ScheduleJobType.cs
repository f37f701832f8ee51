/*
 * Lists scheduled job type names as string constants, and the value of each constant equals its
 * name. They cover trial account handling, team cleanup, retention policy, purging of builds and
 * artifacts, and counting running build jobs.
 */
namespace Landedex.Services
{
    public class ScheduleJobType
    {
        public const string DisableTrialAccounts = "DisableTrialAccounts";
        public const string WelcomeNewAccounts = "WelcomeNewAccounts";
        public const string ExpiringTrialAccounts = "ExpiringTrialAccounts";
        public const string GitHubTeamsCleanup = "GitHubTeamsCleanup";
        public const string ExecuteRetentionPolicy = "ExecuteRetentionPolicy";
        public const string PurgeDeletedBuilds = "PurgeDeletedBuilds";
        public const string DeleteOldArtifacts = "DeleteOldArtifacts";
        public const string PurgeDeletedArtifacts = "PurgeDeletedArtifacts";
        public const string CountRunningBuildJobs = "CountRunningBuildJobs";
    }
}
