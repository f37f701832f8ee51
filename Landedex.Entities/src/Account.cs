/*
 * Persistent record of one account: its plan, stored authorizations for several source-control
 * services, build defaults and limits, billing and status fields, and the users, roles, projects,
 * jobs and other rows that belong to it. Keys, lengths and required fields come from data
 * annotations. The virtual navigation properties let an object-relational mapper such as Entity
 * Framework load related rows on demand. Many build settings here share names with fields on Plan,
 * but nothing in this class copies them from the plan or checks them against it, so the two sets
 * can differ.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class Account
    {
        public int AccountId { get; set; }

        /// <summary>
        /// The 128-character limit matches Plan.PlanId, so any plan key fits, and the ForeignKey
        /// attribute pairs this value with the Plan navigation below.
        /// </summary>
        [ForeignKey("Plan"), StringLength(128)]
        public string PlanId { get; set; }

        public virtual Plan Plan { get; set; }

        public virtual ICollection<NuGetFeed> NuGetFeeds { get; set; }

        /// <summary>
        /// Each provider's authorization is kept as one JSON string that this class does not parse
        /// or validate; null means nothing is stored for that provider.
        /// </summary>
        public string GitHubAuthorizationJson { get; set; }

        public string BitBucketAuthorizationJson { get; set; }

        public string KilnAuthorizationJson { get; set; }

        public string VsoAuthorizationJson { get; set; }

        public string GitLabAuthorizationJson { get; set; }

        public string GitLabEnterpriseAuthorizationJson { get; set; }

        public string GitHubEnterpriseAuthorizationJson { get; set; }

        public string StashAuthorizationJson { get; set; }

        public string GiteaAuthorizationJson { get; set; }

        /// <summary>
        /// Nullable, so an account may have no default worker image of its own.
        /// </summary>
        [ForeignKey("DefaultBuildWorkerImage")]
        public int? DefaultBuildWorkerImageId { get; set; }

        public virtual BuildWorkerImage DefaultBuildWorkerImage { get; set; }

        public string BuildCloudName { get; set; }

        public string AllowedBuildClouds { get; set; }

        /// <summary>
        /// The build timeout always holds a number, while the deployment timeout is nullable and
        /// may be absent.
        /// </summary>
        public int BuildTimeoutMinutes { get; set; }

        public int? DeploymentTimeoutMinutes { get; set; }

        public string EncryptionKey { get; set; }

        public int BuildCacheSize { get; set; }

        public int ArtifactStorageSize { get; set; }

        public virtual ICollection<Role> Roles { get; set; }

        public virtual ICollection<GitHubTeam> GitHubTeams { get; set; }

        public virtual ICollection<GitHubAppInstallation> GitHubAppInstallations { get; set; }

        public virtual ICollection<Project> Projects { get; set; }

        public virtual ICollection<DeploymentEnvironment> DeploymentEnvironments { get; set; }

        public virtual ICollection<AccountQueuedJob> QueuedJobs { get; set; }

        public virtual ICollection<BuildCloudJob> RunningJobs { get; set; }

        public virtual ICollection<UserInvitation> UserInvitations { get; set; }

        public virtual ICollection<BuildEnvironment> BuildEnvironments { get; set; }

        /// <summary>
        /// Required and capped at 200 characters, so an account is not valid without a name.
        /// </summary>
        [Required, StringLength(200)]
        public string Name { get; set; }

        public bool IsAdmin { get; set; }

        public virtual ICollection<AccountUser> Users { get; set; }

        [StringLength(50)]
        public string CustomerId { get; set; }
        /// <summary>
        /// PlanStart is always set, whereas PlanEnd and CancellationDate are nullable and may stay
        /// empty.
        /// </summary>
        public System.DateTimeOffset PlanStart { get; set; }
        public System.DateTimeOffset? PlanEnd { get; set; }
        public string PlanStatus { get; set; }
        public bool Unpaid { get; set; }
        public string CompanyName { get; set; }
        public string VatNumber { get; set; }
        public string BillingAddress { get; set; }
        public string BillingCity { get; set; }
        public string BillingState { get; set; }
        public string BillingZip { get; set; }
        public string BillingCountry { get; set; }
        public string BillingEmail { get; set; }
        public bool ManualPayments { get; set; }
        public System.DateTimeOffset? CancellationDate { get; set; }
        public string Notes { get; set; }
        public bool Blocked { get; set; }
        public bool Unverified { get; set; }

        public string TimeZoneId { get; set; }

        public string FeatureFlags { get; set; }

        public string BuildQuotas { get; set; }

        public string AccountQuotas { get; set; }

        public bool ScheduledBuildsAllowed { get; set; }

        public string WorkerConfig { get; set; }

        public bool AllowCustomBuildEnvironment { get; set; }

        public bool AllowBuildCloudOverride { get; set; }

        public bool AllowArtifactStorageOverride { get; set; }

        public bool AllowBuildCacheOverride { get; set; }

        /// <summary>
        /// GitHubMarketplacePurchase and AccountRetentionPolicy each use AccountId as their own
        /// key, so an account has at most one of each.
        /// </summary>
        public virtual GitHubMarketplacePurchase GitHubMarketplacePurchase { get; set; }

        public virtual AccountRetentionPolicy AccountRetentionPolicy { get; set; }

        [StringLength(50)]
        public string WebhookId { get; set; }

        [StringLength(50)]
        public string EnterpriseLicenseId { get; set; }

        public string RegistrationIPAddress { get; set; }
        public bool RequireTwoFactorAuth { get; set; }
        public string DisabledLoginMethods { get; set; }
        /// <summary>
        /// Created is mandatory, while Updated is nullable and may hold no value.
        /// </summary>
        public System.DateTimeOffset Created { get; set; }
        public System.DateTimeOffset? Updated { get; set; }
    }
}
