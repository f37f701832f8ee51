/*
 * Describes an on-premise account's limits and settings: project and concurrent-job limits, build
 * and deployment timeouts in minutes, build cloud options, a user count and an invitation email.
 * The settings share their names with AddAccountOnPremiseRequest and
 * UpdateAccountOnPremiseRequest. This model adds AccountId, UsersCount and the Created and Updated
 * timestamps.
 */
using System;

namespace Landedex.Models
{
    public class AccountOnPremiseModel
    {
        public int AccountId { get; set; }
        public string Name { get; set; }
        public int PrivateProjectsLimit { get; set; }
        public int ConcurrentJobs { get; set; }
        public bool ScheduledBuildsAllowed { get; set; }
        public string BuildCloudName { get; set; }

        public int BuildTimeoutMinutes { get; set; }
        public int DeploymentTimeoutMinutes { get; set; }
        public bool AllowBuildCloudOverride { get; set; }
        public bool AllowCustomBuildEnvironment { get; set; }

        public int PrivateCloudConcurrentJobs { get; set; }

        public int UsersCount { get; set; }

        public string InvitationEmail { get; set; }

        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
    }
}
