using System;
using System.Collections.Generic;

namespace Landedex.Models
{
    /// <summary>
    /// Project record that also carries build settings, repository details, access control and the
    /// feed link.
    /// </summary>
    public class ProjectModel
    {
        public ProjectModel()
        {
            // Builds starts as an empty list so callers can add or enumerate without a null check;
            // CurrentBuild gets no default and stays null until set.
            Builds = new List<BuildModel>();
        }

        /// <summary>
        /// Numeric key of the project.
        /// </summary>
        public int ProjectId { get; set; }

        /// <summary>
        /// AccountId and AccountName both describe the owning account, and nothing here keeps them
        /// in step.
        /// </summary>
        public int AccountId { get; set; }

        public string AccountName { get; set; }

        /// <summary>
        /// CurrentBuild and CurrentBuildId are separate members, and nothing in this class keeps
        /// them consistent; either can be null.
        /// </summary>
        public BuildModel CurrentBuild { get; set; }

        /// <summary>
        /// Declared as List rather than IList, unlike other collections in these models.
        /// </summary>
        public List<BuildModel> Builds { get; set; }

        /// <summary>
        /// Nullable, so a project with no current build has no identifier here.
        /// </summary>
        public int? CurrentBuildId { get; set; }

        /// <summary>
        /// Display name; Slug is the separate value used where a project is named by account and
        /// slug, as in AddDeploymentRequest.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Slug pairs with AccountName to name the project, as AddDeploymentRequest does with
        /// AccountName and ProjectSlug.
        /// </summary>
        public string Slug { get; set; }

        /// <summary>
        /// Branch name kept apart from RepositoryBranch; this class does not relate the two.
        /// </summary>
        public string DefaultBranch { get; set; }

        /// <summary>
        /// Schedule held as a crontab text expression; this class does not parse or check it.
        /// </summary>
        public string ScheduleCrontabExpression { get; set; }

        /// <summary>
        /// Gets or sets the seed for build version.
        /// </summary>
        /// <value>
        /// The version format.
        /// </value>
        public string VersionFormat { get; set; }

        /// <summary>
        /// Nullable, so an unset value stays distinct from zero; UpdateProjectBuildNumberRequest
        /// carries a non-nullable value for this number.
        /// </summary>
        public int? NextBuildNumber { get; set; }

        /// <summary>
        /// Gets or sets the project repository type: <see cref="ProjectRepositoryScm.Git"/> or <see cref="ProjectRepositoryScm.Mercurial"/>.
        /// </summary>
        /// <value>
        /// The type of the repository.
        /// </value>
        public string RepositoryType { get; set; }

        /// <summary>
        /// Gets or sets the project repository version control system: <see cref="ProjectRepositoryScm.Git"/> or <see cref="ProjectRepositoryScm.Mercurial"/>.
        /// </summary>
        /// <value>
        /// The type of the repository.
        /// </value>
        public string RepositoryScm { get; set; }

        /// <summary>
        /// Gets or sets the name of the repository.
        /// </summary>
        /// <value>
        /// The name of the repository.
        /// </value>
        public string RepositoryName { get; set; }

        /// <summary>
        /// Gets or sets the repository branch.
        /// </summary>
        /// <value>
        /// The repository branch.
        /// </value>
        public string RepositoryBranch { get; set; }

        /// <summary>
        /// Gets or sets the repository authentication method: <c>none</c>, <c>credentials</c> or <c>ssh</c>.
        /// </summary>
        /// <value>
        /// The repository authentication method.
        /// </value>
        public string RepositoryAuthentication { get; set; }

        /// <summary>
        /// Gets or sets the repository username.
        /// </summary>
        /// <value>
        /// The repository username.
        /// </value>
        public string RepositoryUsername { get; set; }

        /// <summary>
        /// Gets or sets the SSH public key.
        /// </summary>
        /// <value>
        /// The SSH public key.
        /// </value>
        public string SshPublicKey { get; set; }

        /// <summary>
        /// Gets or sets the webhook id.
        /// </summary>
        /// <value>
        /// The webhook id.
        /// </value>
        public string WebhookId { get; set; }

        /// <summary>
        /// Gets or sets the webhook URL.
        /// </summary>
        /// <value>
        /// The webhook URL.
        /// </value>
        public string WebhookUrl { get; set; }

        /// <summary>
        /// Gets or sets the status badge identifier.
        /// </summary>
        /// <value>
        /// The status badge identifier.
        /// </value>
        public string StatusBadgeId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this project private.
        /// </summary>
        /// <value>
        /// <c>true</c> if private; otherwise, <c>false</c>.
        /// </value>
        public bool IsPrivate { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this project repository is integrated with GitHub through GitHub App.
        /// </summary>
        /// <value>
        /// <c>true</c> if project is GitHub App; otherwise, <c>false</c>.
        /// </value>
        public bool IsGitHubApp { get; set; }

        /// <summary>
        /// Gets or sets the project's build settings: priority.
        /// </summary>
        /// <value>
        /// The project's build priority.
        /// </value>
        public int? BuildPriority { get; set; }

        /// <summary>
        /// Gets or sets the project's build settings: timeout.
        /// </summary>
        /// <value>
        /// The project's build timeout.
        /// </value>
        public int? BuildTimeout { get; set; }

        /// <summary>
        /// Gets or sets the project's build settings: ignore <c>landedex.yml</c>.
        /// </summary>
        /// <value>
        /// <c>IgnoreLandedexYml</c> setting.
        /// </value>
        public bool? IgnoreLandedexYml { get; set; }

        /// <summary>
        /// Gets or sets the project's build settings: custom YML file name.
        /// </summary>
        /// <value>
        /// Custom YML file.
        /// </value>
        public string CustomYmlName { get; set; }

        /// <summary>
        /// Gets or sets the project's build settings: commit status context name.
        /// </summary>
        /// <value>
        /// The commit status context name.
        /// </value>
        public string CommitStatusContextName { get; set; }

        /// <summary>
        /// Gets or sets the project's build settings: skip <c>landedex.yml</c>.
        /// </summary>
        /// <value>
        /// <c>SkipLandedexYml</c> setting.
        /// </value>
        public bool SkipBranchesWithoutLandedexYml { get; set; }

        /// <summary>
        /// Gets or sets the project's build settings: enable secure variables in pull requests.
        /// </summary>
        /// <value>
        /// <c>EnableSecureVariablesInPullRequests</c> setting.
        /// </value>
        public bool EnableSecureVariablesInPullRequests { get; set; }

        /// <summary>
        /// Gets or sets the project's build settings: enable secure variables in pull requests from same repo only.
        /// </summary>
        /// <value>
        /// <c>EnableSecureVariablesInPullRequestsFromSameRepo</c> setting.
        /// </value>
        public bool EnableSecureVariablesInPullRequestsFromSameRepo { get; set; }

        /// <summary>
        /// Gets or sets the project's build settings: enable deployment in pull requests.
        /// </summary>
        /// <value>
        /// <c>EnableDeploymentInPullRequests</c> setting.
        /// </value>
        public bool EnableDeploymentInPullRequests { get; set; }

        /// <summary>
        /// Gets or sets the project's build settings: save build cache in pull requests.
        /// </summary>
        /// <value>
        /// <c>SaveBuildCacheInPullRequests</c> setting.
        /// </value>
        public bool SaveBuildCacheInPullRequests { get; set; }

        /// <summary>
        /// Gets or sets the project's build settings: rolling builds.
        /// </summary>
        /// <value>
        /// <c>RollingBuilds</c> setting.
        /// </value>
        public bool RollingBuilds { get; set; }

        /// <summary>
        /// Gets or sets the project's build settings: rolling builds: do not cancel running builds.
        /// </summary>
        /// <value>
        /// <c>RollingBuildsDoNotCancelRunningBuilds</c> setting.
        /// </value>
        public bool RollingBuildsDoNotCancelRunningBuilds { get; set; }

        /// <summary>
        /// Gets or sets the project's build settings: rolling builds: only for pull requests.
        /// </summary>
        /// <value>
        /// <c>RollingBuildsOnlyForPullRequests</c> setting.
        /// </value>
        public bool RollingBuildsOnlyForPullRequests { get; set; }

        /// <summary>
        /// Gets or sets the project's build settings: always build closed pull requests.
        /// </summary>
        /// <value>
        /// <c>AlwaysBuildClosedPullRequests</c> setting.
        /// </value>
        public bool AlwaysBuildClosedPullRequests { get; set; }

        /// <summary>
        /// Gets or sets the project's build configuration.
        /// </summary>
        /// <value>
        /// The build configuration.
        /// </value>
        public BuildConfigurationModel Configuration { get; set; }

        /// <summary>
        /// Gets or sets the tags.
        /// </summary>
        /// <value>
        /// The tags, comma separated.
        /// </value>
        public string Tags { get; set; }

        /// <summary>
        /// Gets or sets the NuGet feed.
        /// </summary>
        /// <value>
        /// The NuGet feed.
        /// </value>
        public NuGetFeedModel NuGetFeed { get; set; }

        /// <summary>
        /// Gets or sets the security descriptor.
        /// </summary>
        /// <value>
        /// The security descriptor.
        /// </value>
        public SecurityDescriptorModel SecurityDescriptor { get; set; }

        /// <summary>
        /// Gets or sets the access rights.
        /// </summary>
        /// <value>
        /// The access rights.
        /// </value>
        public IList<AccessRightModel> AccessRights { get; set; }

        /// <summary>
        /// Gets or sets the webhook push notifications.
        /// </summary>
        /// <value>
        /// The webhook push notifications.
        /// </value>
        public bool DisablePushWebhooks { get; set; }

        /// <summary>
        /// Gets or sets the webhook pull request notifications.
        /// </summary>
        /// <value>
        /// The webhook pull request notifications.
        /// </value>
        public bool DisablePullRequestWebhooks { get; set; }

        /// <summary>
        /// Gets the UTC date and time the project was created.
        /// </summary>
        /// <value>
        /// The created date and time.
        /// </value>
        public DateTimeOffset Created { get; set; }

        /// <summary>
        /// Gets the UTC date and time the project was updated.
        /// </summary>
        /// <value>
        /// The updated date and time.
        /// </value>
        public DateTimeOffset? Updated { get; set; }
    }
}
