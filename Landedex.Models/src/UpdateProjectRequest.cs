/*
 * Carries every editable project setting in one request. That covers name, slug and tags, build
 * numbering and version format, schedule, repository and credentials, and YAML handling. It also
 * holds the pull request, rolling build and webhook switches, priority, timeout, build
 * configuration and security descriptor.
 */
namespace Landedex.Models
{
    /// <summary>
    /// A project's settings as the user saves them, with the repository password in clear.
    /// </summary>
    public class UpdateProjectRequest
    {
        public int ProjectId { get; set; }
        public string Name { get; set; }
        public string Slug { get; set; }
        /// <summary>
        /// Tags is a single string here, not a list.
        /// </summary>
        public string Tags { get; set; }
        public int NextBuildNumber { get; set; }
        public string VersionFormat { get; set; }
        public string ScheduleCrontabExpression { get; set; }
        public string RepositoryName { get; set; }
        public string RepositoryBranch { get; set; }
        /// <summary>
        /// The authentication mode is a string, paired with the username and the clear password
        /// below.
        /// </summary>
        public string RepositoryAuthentication { get; set; }
        public string RepositoryUsername { get; set; }
        public string RepositoryPassword { get; set; }
        public bool IgnoreLandedexYml { get; set; }
        public string CustomYmlName { get; set; }
        public string CommitStatusContextName { get; set; }
        public bool SkipBranchesWithoutLandedexYml { get; set; }
        public bool EnableSecureVariablesInPullRequests { get; set; }
        public bool EnableSecureVariablesInPullRequestsFromSameRepo { get; set; }
        public bool EnableDeploymentInPullRequests { get; set; }
        public bool SaveBuildCacheInPullRequests { get; set; }
        public bool RollingBuilds { get; set; }
        public bool RollingBuildsDoNotCancelRunningBuilds { get; set; }
        public bool RollingBuildsOnlyForPullRequests { get; set; }
        public bool AlwaysBuildClosedPullRequests { get; set; }
        public bool DisablePushWebhooks { get; set; }
        public bool DisablePullRequestWebhooks { get; set; }
        /// <summary>
        /// Both are nullable, so a request can leave priority and timeout unset; every other number
        /// and flag here always carries a value.
        /// </summary>
        public int? BuildPriority { get; set; }
        public int? BuildTimeout { get; set; }
        public BuildConfigurationModel Configuration { get; set; }
        public SecurityDescriptorModel SecurityDescriptor { get; set; }
    }
}
