/*
 * Full view of a build cloud: identity and account, group membership and distribution strategy,
 * capacity and load figures, and status. It also carries failure and fallback values, a planned
 * shutdown, and the names of its artifact storage and build cache.
 */
using System;

namespace Landedex.Models
{
    public class BuildCloudConfigurationModel
    {
        public int BuildCloudId { get; set; }
        public int AccountId { get; set; }
        public string Name { get; set; }
        public string GroupName { get; set; }
        public string[] Groups { get; set; }
        public string GroupDistributionStrategy { get; set; }
        public string HostAuthorizationToken { get; set; }
        public int WorkersCapacity { get; set; }
        public string CloudType { get; set; }
        public bool Disabled { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Computed from Status with ==, an ordinal, case-sensitive comparison, so a Status that
        /// differs only in case does not count as offline. The property has no setter.
        /// </summary>
        public bool IsOffline => Status == BuildCloudStatus.Offline;

        public BuildCloudConfigurationSettings Settings { get; set; }
        public int? BusyWorkers { get; set; }
        public int BuildJobsCount { get; set; }
        public int Load { get; set; }
        public DateTimeOffset? LastFailed { get; set; }
        public DateTimeOffset? LastSeenOnline { get; set; }
        public string ProvisionFallbackCloudName { get; set; }
        public int? JobStartTimeoutSeconds { get; set; }
        public int? JobStartAttempts { get; set; }
        public string JobStartFailureFallbackCloudName { get; set; }
        public int? FailureAttempts { get; set; }
        public int? FailureBackoffTimeSeconds { get; set; }
        public DateTimeOffset? PlannedShutdownTime { get; set; }
        public string PlannedShutdownTimeFormatted { get; set; }
        /// <summary>
        /// These names also exist inside Settings. The two pairs are separate properties, and
        /// nothing here copies one to the other.
        /// </summary>
        public string ArtifactStorageName { get; set; }
        public string BuildCacheName { get; set; }

        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
    }
}
