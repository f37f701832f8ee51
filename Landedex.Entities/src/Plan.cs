/*
 * Defines a subscription plan with its price and billing interval; its repository, project,
 * concurrency and user limits; its build timeout, cache and storage sizes, quotas and worker
 * settings; and an optional default worker image.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class Plan
    {
        /// <summary>
        /// String key of up to 128 characters, the same limit that Account.PlanId and PlanUpgrade
        /// use.
        /// </summary>
        [StringLength(128)]
        public string PlanId { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Price is a decimal, so amounts such as 19.99 are stored exactly.
        /// </summary>
        public decimal Price { get; set; }

        public string Interval { get; set; }

        /// <summary>
        /// The flag and the two limits are stored independently, and nothing here makes them agree.
        /// </summary>
        public bool PrivateRepositoriesAllowed { get; set; }

        public int PrivateRepositoriesLimit { get; set; }

        public int PrivateProjectsLimit { get; set; }

        public int ConcurrentJobs { get; set; }

        public int PrivateCloudConcurrentJobs { get; set; }

        public int BuildTimeoutMinutes { get; set; }

        public int TrialBuildsNumber { get; set; }

        public int BuildCacheSize { get; set; }

        public int ArtifactStorageSize { get; set; }

        public bool ScheduledBuildsAllowed { get; set; }

        public string BuildQuotas { get; set; }
        public string AccountQuotas { get; set; }

        public string WorkerConfig { get; set; }

        /// <summary>
        /// Nullable, so only plans that have a value can match
        /// GitHubMarketplacePurchase.GitHubPlanId.
        /// </summary>
        public int? GitHubPlanId { get; set; }

        public bool IsEnterprise { get; set; }

        public int UsersNumber { get; set; }

        public int OrgsNumber { get; set; }

        /// <summary>
        /// Nullable, so a plan may set no default image.
        /// </summary>
        [ForeignKey("DefaultBuildWorkerImage")]
        public int? DefaultBuildWorkerImageId { get; set; }

        public virtual BuildWorkerImage DefaultBuildWorkerImage { get; set; }

        public string BuildCloudName { get; set; }
    }
}
