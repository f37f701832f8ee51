/*
 * Gathers everything a running job needs about its setting in one flat record: account and
 * project, build number and version, repository and commit details, clone credentials, pull
 * request head data, NuGet feed ids, the job's own id and name, artifact and cache settings, and
 * its configuration. It holds no logic; every member is a plain get/set property filled by whoever
 * builds the context.
 */
using System;

namespace Landedex.Models
{
    public class BuildJobContextModel
    {
        public string ApplicationUrl { get; set; }

        public string AccountName { get; set; }
        public int ProjectId { get; set; }
        public string ProjectName { get; set; }
        public string ProjectSlug { get; set; }
        
        public int BuildId { get; set; }
        public int BuildNumber { get; set; }
        public string BuildVersion { get; set; }

        public string RepositoryProvider { get; set; }
        public string RepositoryScm { get; set; }
        public string RepositoryName { get; set; }
        public bool IsPrivateRepository { get; set; }
        public string RepositoryBranch { get; set; }
        public string RepositoryTag { get; set; }
        public string RepositoryCommitId { get; set; }
        public string RepositoryCommitAuthorName { get; set; }
        public string RepositoryCommitAuthorEmail { get; set; }
        /// <summary>
        /// Not nullable, so an unset timestamp reads as DateTimeOffset.MinValue rather than null.
        /// </summary>
        public DateTimeOffset RepositoryCommitTimestamp { get; set; }
        public string RepositoryCommitMessage { get; set; }
        public string RepositoryCommitMessageExtended { get; set; }
        public string RepositoryCloneUrl { get; set; }
        public string RepositorySshPrivateKey { get; set; }
        public string RepositoryUsername { get; set; }
        public string RepositoryPassword { get; set; }

        public string NuGetProjectFeedId { get; set; }
        public string NuGetAccountFeedId { get; set; }

		public string PullRequestId { get; set; }
		public string PullRequestName { get; set; }
		public string PullRequestHeadCommitId { get; set; }
		public string PullRequestHeadRepository { get; set; }
		public string PullRequestHeadBranch { get; set; }
        /// <summary>
        /// Kept alongside RepositoryCloneUrl, so the head of a pull request can be cloned from a
        /// different URL than the base repository.
        /// </summary>
        public string PullRequestHeadRepositoryCloneUrl { get; set; }
        
        /// <summary>
        /// Both flags default to false when not set.
        /// </summary>
        public bool EnableDeploymentInPullRequests { get; set; }

        public bool SaveBuildCacheInPullRequests { get; set; }

        public string JobId { get; set; }
        public string JobName { get; set; }

        public string ArtifactStorageType { get; set; }

        public string BuildCacheType { get; set; }
        /// <summary>
        /// An int, so the size cannot exceed int.MaxValue; the unit is not fixed by this type.
        /// </summary>
        public int BuildCacheSize { get; set; }

        public BuildConfigurationModel JobConfiguration { get; set; }
    }
}
