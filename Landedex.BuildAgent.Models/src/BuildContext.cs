/*
 * Holds the mutable state of one build job as it runs. This state covers server endpoints, build
 * and repository details, pull request data, feature settings, job configuration, the MSBuild
 * target and the analysed solution. Environment variables are held in two maps: one for the
 * current process and one for variables still waiting to be applied to scripts. The artifact list
 * is the only member guarded by a lock, and callers should change it only through
 * AddOrUpdateArtifact. That method keeps at most one entry per normalised file name, and the last
 * one added wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Landedex.BuildAgent.Models
{
    public class BuildContext
    {
        /// <summary>
        /// Private lock object shared by the Artifacts getter and AddOrUpdateArtifact, so that
        /// artifact updates from several threads do not interleave.
        /// </summary>
        private readonly object _artifactsLock = new object();

        /// <summary>
        /// Backing list for Artifacts, created in the constructor so it is never null.
        /// </summary>
        private IList<BuildArtifactModel> _artifacts;

        public string LandedexUrl { get; set; }

        public string BuildAgentApiUrl { get; set; }

        public string WorkerId { get; set; }

        // process environment variables
        public IDictionary<string, string> EnvironmentVariables { get; set; }

        // environment variables that will be set for script execution as process environment variables
        public IDictionary<string, string> PendingEnvironmentVariables { get; set; }

        public string CurrentDirectory { get; set; }

        // Build
        public string AccountName { get; set; }
        public int ProjectId { get; set; }
        public string ProjectName { get; set; }
        public string ProjectSlug { get; set; }
        public int BuildId { get; set; }
        public int BuildNumber { get; set; }
        public string BuildVersion { get; set; }

        // Repository
        public string RepositoryProvider { get; set; }
        public string RepositoryScm { get; set; }
        public string RepositoryName { get; set; }
        public bool IsPrivateRepository { get; set; }
        public string RepositoryBranch { get; set; }
        public string RepositoryTag { get; set; }
        public string RepositoryCommitId { get; set; }
        public string RepositoryCommitAuthorName { get; set; }
        public string RepositoryCommitAuthorEmail { get; set; }
        public DateTimeOffset RepositoryCommitTimestamp { get; set; }
        public string RepositoryCommitMessage { get; set; }
        public string RepositoryCommitMessageExtended { get; set; }
        public string RepositoryCloneUrl { get; set; }
        public string RepositorySshPrivateKey { get; set; }
        public string RepositoryUsername { get; set; }
        public string RepositoryPassword { get; set; }

        // Pull Request
        public string PullRequestId { get; set; }
        public string PullRequestName { get; set; }
        public string PullRequestHeadCommitId { get; set; }
        public string PullRequestHeadRepository { get; set; }
        public string PullRequestHeadBranch { get; set; }
        public string PullRequestHeadRepositoryCloneUrl { get; set; }
        public bool EnableDeploymentInPullRequests { get; set; }
        public bool SaveBuildCacheInPullRequests { get; set; }

        // Features
        public string NuGetProjectFeedId { get; set; }
        public string NuGetAccountFeedId { get; set; }
        public string ArtifactStorageType { get; set; }
        public string BuildCacheType { get; set; }
        public int BuildCacheSize { get; set; }

        // Job
        public string JobId { get; set; }
        public string JobName { get; set; }
        public BuildConfigurationModel JobConfiguration { get; set; }
        public string JobContextFileName { get; set; }

        // Build execution
        public string BuildFolder { get; set; }

        // MSBuild
        public string Platform { get; set; }
        public string Configuration { get; set; }

        // Visual Studio
        public VsSolution VsSolution { get; set; }
        /// <summary>
        /// Returns the shared list itself, not a copy; the lock covers only the read of the field,
        /// and callers that add directly here skip the duplicate-name check in AddOrUpdateArtifact.
        /// </summary>
        public IList<BuildArtifactModel> Artifacts
        {
            get
            {
                lock (_artifactsLock)
                {
                    return _artifacts;
                }
            }
        }

        public BuildContext()
        {
            _artifacts = new List<BuildArtifactModel>();

            // Matches the operating system's handling of variable names: on Windows "Path" and
            // "PATH" are one key, while on Linux or macOS they stay two separate keys.
            var keyComparer = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ?
                StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

            // Both maps use the same comparer, so a pending variable and a process variable with
            // the same name resolve to the same key.
            EnvironmentVariables = new Dictionary<string, string>(keyComparer);
            PendingEnvironmentVariables = new Dictionary<string, string>(keyComparer);
        }

        /// <summary>
        /// Replaces any artifact whose file name matches after normalisation, ignoring case, then
        /// appends the new one at the end; for example, an existing "out\App.zip" and a new
        /// "/out/app.zip/" both become "out/app.zip", so the old entry is removed. Only the first
        /// match is removed, and every existing artifact's name is normalised too, so an existing
        /// entry with an empty name makes this call throw.
        /// </summary>
        public void AddOrUpdateArtifact(BuildArtifactModel artifact)
        {
            lock (_artifactsLock)
            {
                var artifactFileName = SanitizeArtifactFileName(artifact.FileName);
                var existingArtifact = _artifacts.FirstOrDefault(a => SanitizeArtifactFileName(a.FileName).Equals(
                    artifactFileName, StringComparison.OrdinalIgnoreCase));

                if (existingArtifact != null)
                {
                    _artifacts.Remove(existingArtifact);
                }

                _artifacts.Add(artifact);
            }
        }

        // Use forward slashes and remove leading forward and trailing slashes
        private string SanitizeArtifactFileName(string fileName)
        {
            // A null or empty name throws, which stops the new artifact from being added.
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("Artifact file name cannot be empty.");
            }

            // Backslashes become forward slashes first, so Windows-style and Unix-style paths
            // compare equal.
            var sanitizedfileName = fileName.Replace('\\', '/');

            // Trim removes every leading and trailing slash, not just one; for example,
            // "//dist/a.nupkg/" becomes "dist/a.nupkg".
            sanitizedfileName = sanitizedfileName.Trim('/');

            return sanitizedfileName;
        }
    }
}
