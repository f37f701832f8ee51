/*
 * Persists an account's project: its name and slug, repository connection, schedule fields, build
 * numbering and version format, and its build and pull-request options. It links to the current
 * build and the build history, tags, role access rights, NuGet feeds and assigned deployment
 * environments. The deploy key and the retention policy live in separate one-to-one rows keyed by
 * the project id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class Project
    {
        /// <summary>
        /// Builds, Tags and AccessRights start empty, but NuGetFeeds and Environments are not set
        /// here and stay null on a new object until they are assigned or loaded.
        /// </summary>
        public Project()
        {
            Builds = new HashSet<Build>();
            Tags = new HashSet<ProjectTag>();
            AccessRights = new HashSet<ProjectAccessRight>();
        }

        public int ProjectId { get; set; }

        #region Account

        public int AccountId { get; set; }
        public virtual Account Account { get; set; }

        #endregion

        #region NuGet feeds

        public virtual ICollection<NuGetFeed> NuGetFeeds { get; set; }

        #endregion

        #region Assigned deployment environments

        public virtual ICollection<DeploymentEnvironmentProject> Environments { get; set; }

        #endregion

        [StringLength(100)]
        public string Name { get; set; }

        [StringLength(100)]
        public string Slug { get; set; }

        public string ScheduleCrontabExpression { get; set; }
        public string ScheduleCorrelationId { get; set; }
        
        public bool IsDisabled { get; set; }

        public string VersionFormat { get; set; }
        
        public int NextBuildNumber { get; set; }

        #region Build

        #region Current build

        /// <summary>
        /// Id of the current (latest build)
        /// </summary>
        [ForeignKey("CurrentBuild")]
        public int? CurrentBuildId { get; set; }
        /// <summary>
        /// Project relates to Build twice, through this optional reference and through the Builds
        /// collection below; the attribute on CurrentBuildId ties this reference to that column.
        /// </summary>
        public virtual Build CurrentBuild { get; set; }

        #endregion

        #region Builds

        public virtual ICollection<Build> Builds { get; set; }

        #endregion

        #region Repository

        /// <summary>
        /// RepositoryType and RepositoryScm are capped at 30 characters and RepositoryName at 300,
        /// while RepositoryBranch has no limit.
        /// </summary>
        [StringLength(30)]
        public string RepositoryType { get; set; }
        [StringLength(30)]
        public string RepositoryScm { get; set; }
        [StringLength(300)]
        public string RepositoryName { get; set; }
        public string RepositoryBranch { get; set; }

        public bool IsPrivateRepository { get; set; }
        public string RepositoryAuthentication { get; set; }
        public string RepositoryUsername { get; set; }
        public string RepositoryPassword { get; set; }
        public bool IsGitHubApp { get; set; }

        /// <summary>
        /// WebhookId and StatusBadgeId are each capped at 50 characters.
        /// </summary>
        [StringLength(50)]
        public string WebhookId { get; set; }

        [StringLength(50)]
        public string StatusBadgeId { get; set; }

        /// <summary>
        /// One-to-one; ProjectDeployKey is keyed by ProjectId, so a project has at most one deploy
        /// key.
        /// </summary>
        public virtual ProjectDeployKey RepositoryDeployKey { get; set; }

        #endregion

        #region Retention policy

        /// <summary>
        /// Same shape as the deploy key: there is at most one retention policy per project, keyed
        /// by its ProjectId.
        /// </summary>
        public virtual ProjectRetentionPolicy ProjectRetentionPolicy { get; set; }

        #endregion

        #endregion

        #region Build configuration

        /// <summary>
        /// Both nullable, so a project can leave priority and timeout unset.
        /// </summary>
        public int? BuildPriority { get; set; }
        public int? BuildTimeout { get; set; }
        public bool IgnoreLandedexYml { get; set; }
        public string CustomYmlName { get; set; }
        public string CommitStatusContextName { get; set; }

        #endregion

        #region Pull request build configuration

        public bool SkipBranchesWithoutLandedexYml { get; set; }
        public bool EnableSecureVariablesInPullRequests { get; set; }
        public bool EnableSecureVariablesInPullRequestsFromSameRepo { get; set; }
        public bool EnableDeploymentInPullRequests { get; set; }
        public bool SaveBuildCacheInPullRequests { get; set; }

        public bool RollingBuilds { get; set; }
        public bool RollingBuildsDoNotCancelRunningBuilds { get; set; }
        public bool RollingBuildsOnlyForPullRequests { get; set; }

        public bool AlwaysBuildClosedPullRequests { get; set; }

        public virtual BuildConfiguration Configuration { get; set; }

        #endregion

        #region Tags

        public virtual ICollection<ProjectTag> Tags { get; set; }

        #endregion

        public virtual ICollection<ProjectAccessRight> AccessRights { get; set; }

        public bool IsDeleted { get; set; }
        public bool DisablePushWebhooks { get; set; }

        public bool DisablePullRequestWebhooks { get; set; }

        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
    }
}
