/*
 * Nested settings of a build cloud: an availability strategy for provisioning retries and
 * timeouts, a failure strategy for job starts and failures, untyped cloud-specific settings, and
 * the artifact storage and build cache names.
 */
namespace Landedex.Models
{
    public class BuildCloudConfigurationSettings
    {
        public AvailabilityStrategySettings AvailabilityStrategy { get; set; }
        public FailureStrategySettings FailureStrategy { get; set; }
        /// <summary>
        /// Typed as object, so any of the cloud settings classes, such as the Azure or Docker ones,
        /// can be placed here.
        /// </summary>
        public object CloudSettings { get; set; }

        public string ArtifactStorageName { get; set; }
        public string BuildCacheName { get; set; }

        public class AvailabilityStrategySettings
        {
            public int? ProvisioningAttempts { get; set; }
            public int? ProvisioningTimeoutSeconds { get; set; }
            public string AlternateCloudOrGroupName { get; set; }
        }

        public class FailureStrategySettings
        {
            public int? JobStartTimeoutSeconds { get; set; }
            public int? ProvisioningAttempts { get; set; }
            public int? FailureAttempts { get; set; }
            public int? FailureBackoffTimeSeconds { get; set; }
            public string AlternateCloudOrGroupName { get; set; }
        }
    }
}
