/*
 * Declares the per-job state that the agent and its controllers share. It holds identifiers for
 * the account, project, build and job, repository and pull request details, storage and cache
 * choices, and credentials. Load takes a BuildJobContextModel as its source. Members with setters
 * can be changed during the run. Artifacts can be changed only through AddOrUpdateArtifact.
 * CancellationToken and the BuildCompleted handle give other code a way to cancel the build or
 * wait for it.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Threading;
using Landedex.BuildAgent.Infrastructure;
using Landedex.Models;

namespace Landedex.BuildAgent
{
    /// <summary>
    /// Per-job state shared with the controllers. BuildVersion, commit fields and PendingVariables
    /// are written from script requests, and an ArtifactStorageType of "FileSystem" makes artifact
    /// upload URLs pass through UpdateHost with LandeDexUrl.
    /// </summary>
    public interface IBuildContext
    {
        string LandeDexUrl { get; set; }
        string BuildAgentApiUrl { get; set; }
        string WorkerId { get; set; }
        string AccountName { get; }
        string BuildFolder { get; set; }
        int ProjectId { get; }
        string ProjectName { get; }
        string ProjectSlug { get; }
        int BuildId { get; }
        int BuildNumber { get; }
        string BuildVersion { get; set; }
        string RepositoryProvider { get; }
        string RepositoryScm { get; }
        string RepositoryName { get; }
        bool IsPrivateRepository { get; }
        string RepositoryBranch { get; }
        string RepositoryTag { get; }
        string RepositoryCommitId { get; set; }
        string RepositoryCommitAuthorName { get; set; }
        string RepositoryCommitAuthorEmail { get; set; }
        /// <summary>
        /// BuildController assigns a UTC DateTime here, which converts to an offset of zero.
        /// </summary>
        DateTimeOffset RepositoryCommitTimestamp { get; set; }
        string RepositoryCommitMessage { get; set; }
        string RepositoryCommitMessageExtended { get; set; }
        string RepositoryCloneUrl { get; set; }
        string RepositorySshPrivateKey { get; }
        string RepositoryUsername { get; }
        string RepositoryPassword { get; }
        string PullRequestId { get; }
        string PullRequestName { get; }
        string PullRequestHeadCommitId { get; set; }
        string PullRequestHeadRepository { get; set; }
        string PullRequestHeadBranch { get; set; }
        string PullRequestHeadRepositoryCloneUrl { get; set; }
        bool EnableDeploymentInPullRequests { get; }
        bool SaveBuildCacheInPullRequests { get; }
        string NuGetProjectFeedId { get; }
        string NuGetAccountFeedId { get; }
        string ArtifactStorageType { get; }
        string BuildCacheType { get; }
        int BuildCacheSize { get; }
        /// <summary>
        /// Every controller passes this value to IBuildJobHubClient to address the current job.
        /// </summary>
        string JobId { get; }
        string JobName { get; }
        BuildConfigurationModel JobConfiguration { get; }
        SecureString XamarinEmail { get; }
        SecureString XamarinPassword { get; }
        bool XamarinRegisterAndroidProduct { get; }
        bool XamarinRegisterIosProduct { get; }

        CancellationToken CancellationToken { get; set; }
        /// <summary>
        /// A wait handle that code can block on until the build is signalled as completed.
        /// </summary>
        EventWaitHandle BuildCompleted { get; }

        VsSolution VsSolution { get; set; }
        
        string Platform { get; set; }
        string Configuration { get; set; }

        IEnumerable<BuildArtifactModel> Artifacts { get; }
        /// <summary>
        /// ArtifactsController calls this before requesting an upload URL, so the entry exists even
        /// if the hub call fails.
        /// </summary>
        void AddOrUpdateArtifact(BuildArtifactModel artifact);
        
        /// <summary>
        /// Keyed by variable name and filled by BuildController and BuildVariablesController; a
        /// repeated name keeps the last value written.
        /// </summary>
        IDictionary<string, string> PendingVariables { get; }

        void Load(BuildJobContextModel context);
    }
}
