/*
 * Holds the current job's data, shared through IBuildContext by the host and the API server. Load
 * copies the fields of a BuildJobContextModel into properties and starts a fresh artifact list and
 * pending-variable map. It also moves the Xamarin credentials into SecureStrings while clearing
 * them from the model's configuration. Properties with public setters, such as commit details,
 * build version, folders, platform and configuration, stay writable during the build.
 * BuildCompleted is the event that releases a blocked BuildAgentHost.Start.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Security;
using System.Threading;
using Landedex.BuildAgent.Infrastructure;
using Landedex.Models;

namespace Landedex.BuildAgent
{
    public class BuildContext : IBuildContext
    {
        /// <summary>
        /// Created by Load; Artifacts and AddOrUpdateArtifact expect Load to have run first.
        /// </summary>
        private IList<BuildArtifactModel> _artifacts;

        public string LandeDexUrl { get; set; }

        /// <summary>
        /// Set by ApiServer when its host starts, independent of Load.
        /// </summary>
        public string BuildAgentApiUrl { get; set; }

        public string WorkerId { get; set; }

        public string AccountName { get; private set; }

        public int ProjectId { get; private set; }

        public string ProjectName { get; private set; }

        public string ProjectSlug { get; private set; }

        public int BuildId { get; private set; }

        public int BuildNumber { get; private set; }

        /// <summary>
        /// First taken from the job by Load but stays publicly settable, as do the commit and
        /// pull-request head fields.
        /// </summary>
        public string BuildVersion { get; set; }

        public string RepositoryProvider { get; private set; }

        public string RepositoryScm { get; private set; }

        public string RepositoryName { get; private set; }

        public bool IsPrivateRepository { get; private set; }

        public string RepositoryBranch { get; private set; }

        public string RepositoryTag { get; private set; }

        public string RepositoryCommitId { get; set; }

        public string RepositoryCommitAuthorName { get; set; }

        public string RepositoryCommitAuthorEmail { get; set; }

        public DateTimeOffset RepositoryCommitTimestamp { get; set; }

        public string RepositoryCommitMessage { get; set; }

        public string RepositoryCommitMessageExtended { get; set; }

        public string RepositoryCloneUrl { get; set; }
        /// <summary>
        /// Kept as plain strings, unlike the Xamarin credentials, which Load converts to
        /// SecureString.
        /// </summary>
        public string RepositorySshPrivateKey { get; private set; }
        public string RepositoryUsername { get; private set; }
        public string RepositoryPassword { get; private set; }

        public string PullRequestId { get; private set; }

        public string PullRequestName { get; private set; }

        public string PullRequestHeadCommitId { get; set; }

        public string PullRequestHeadRepository { get; set; }

        public string PullRequestHeadBranch { get; set; }

        public string PullRequestHeadRepositoryCloneUrl { get; set; }

        public bool EnableDeploymentInPullRequests { get; private set; }

        public bool SaveBuildCacheInPullRequests { get; private set; }

        public string NuGetProjectFeedId { get; private set; }

        public string NuGetAccountFeedId { get; private set; }

        public string ArtifactStorageType { get; private set; }
        
        public string BuildCacheType { get; private set; }
        
        public int BuildCacheSize { get; private set; }

        public string JobId { get; private set; }

        public string JobName { get; private set; }

        public BuildConfigurationModel JobConfiguration { get; private set; }

        public string JobContextFileName { get; set; }

        /// <summary>
        /// Not set by Load; it must be assigned separately.
        /// </summary>
        public CancellationToken CancellationToken { get; set; }

        /// <summary>
        /// Manual reset: once set it stays signaled, releasing every waiter, including ones that
        /// start waiting later.
        /// </summary>
        public EventWaitHandle BuildCompleted { get; private set; }

        public SecureString XamarinEmail { get; private set; }
        public SecureString XamarinPassword { get; private set; }
        public bool XamarinRegisterAndroidProduct { get; private set; }
        public bool XamarinRegisterIosProduct { get; private set; }

        public string BuildFolder { get; set; }

        public VsSolution VsSolution { get; set; }

        public string Platform { get; set; }

        public string Configuration { get; set; }

        /// <summary>
        /// Returns the list built by Load, not a copy.
        /// </summary>
        public IEnumerable<BuildArtifactModel> Artifacts
        {
            get { return _artifacts; }
        }

        /// <summary>
        /// A ConcurrentDictionary created fresh on each Load, so concurrent writers need no extra
        /// lock.
        /// </summary>
        public IDictionary<string, string> PendingVariables { get; private set; }

        /// <summary>
        /// Guards the find, remove and add steps of AddOrUpdateArtifact as one unit.
        /// </summary>
        private object _artifactsLock = new object();

        public BuildContext()
        {
            // Starts unsignaled, and Load never resets it.
            BuildCompleted = new EventWaitHandle(false, EventResetMode.ManualReset);
        }

        public void Load(BuildJobContextModel context)
        {
            // Plain field copy; properties with private setters change only through Load.
            AccountName = context.AccountName;
            ProjectId = context.ProjectId;
            ProjectName = context.ProjectName;
            ProjectSlug = context.ProjectSlug;
            BuildId = context.BuildId;
            BuildNumber = context.BuildNumber;            
            BuildVersion = context.BuildVersion;

            RepositoryProvider = context.RepositoryProvider;
            RepositoryScm = context.RepositoryScm;
            RepositoryName = context.RepositoryName;
            IsPrivateRepository = context.IsPrivateRepository;
            RepositoryBranch = context.RepositoryBranch;
            RepositoryTag = context.RepositoryTag;
            RepositoryCommitId = context.RepositoryCommitId;
            RepositoryCommitAuthorName = context.RepositoryCommitAuthorName;
            RepositoryCommitAuthorEmail = context.RepositoryCommitAuthorEmail;
            RepositoryCommitTimestamp = context.RepositoryCommitTimestamp;
            RepositoryCommitMessage = context.RepositoryCommitMessage;
            RepositoryCommitMessageExtended = context.RepositoryCommitMessageExtended;
            RepositoryCloneUrl = context.RepositoryCloneUrl;
            RepositorySshPrivateKey = context.RepositorySshPrivateKey;
            RepositoryUsername = context.RepositoryUsername;
            RepositoryPassword = context.RepositoryPassword;

            PullRequestId = context.PullRequestId;
            PullRequestName = context.PullRequestName;
            PullRequestHeadBranch = context.PullRequestHeadBranch;
            PullRequestHeadCommitId = context.PullRequestHeadCommitId;
            PullRequestHeadRepository = context.PullRequestHeadRepository;
            PullRequestHeadRepositoryCloneUrl = context.PullRequestHeadRepositoryCloneUrl;
            EnableDeploymentInPullRequests = context.EnableDeploymentInPullRequests;
            SaveBuildCacheInPullRequests = context.SaveBuildCacheInPullRequests;
            NuGetAccountFeedId = context.NuGetAccountFeedId;
            NuGetProjectFeedId = context.NuGetProjectFeedId;
            ArtifactStorageType = context.ArtifactStorageType;
            
            BuildCacheType = context.BuildCacheType;
            BuildCacheSize = context.BuildCacheSize;

            JobId = context.JobId;
            JobName = context.JobName;
            JobConfiguration = context.JobConfiguration;

            // Each Load discards the artifacts and pending variables of any earlier job.
            _artifacts = new List<BuildArtifactModel>();

            PendingVariables = new ConcurrentDictionary<string, string>();
            
            // JobConfiguration must be non-null. A credential is converted only when it has a
            // non-empty Value, and is then nulled on the configuration object, which is the same
            // one JobConfiguration refers to.
            if (JobConfiguration.XamarinEmail != null && !string.IsNullOrEmpty(JobConfiguration.XamarinEmail.Value))
            {
                XamarinEmail = context.JobConfiguration.XamarinEmail.Value.ToSecureString();                
                context.JobConfiguration.XamarinEmail = null;
            }

            if (JobConfiguration.XamarinPassword != null && !string.IsNullOrEmpty(JobConfiguration.XamarinPassword.Value))
            {
                XamarinPassword = context.JobConfiguration.XamarinPassword.Value.ToSecureString();
                context.JobConfiguration.XamarinPassword = null;                
            }

            // These flags are copied as-is, whether or not credentials were supplied.
            XamarinRegisterAndroidProduct = context.JobConfiguration.XamarinRegisterAndroidProduct;
            XamarinRegisterIosProduct = context.JobConfiguration.XamarinRegisterIosProduct;
        }

        public void AddOrUpdateArtifact(BuildArtifactModel artifact)
        {
            lock (_artifactsLock)
            {
                // Names match after normalizing slashes and ignoring case. Example: "\bin\app.zip"
                // becomes "/bin/app.zip" then "bin/app.zip", and "bin/APP.ZIP/" becomes
                // "bin/APP.ZIP", so they match and the new artifact replaces the old one.
                var existingArtifact = _artifacts.FirstOrDefault(a => SanitizeArtifactFileName(a.FileName).Equals(SanitizeArtifactFileName(artifact.FileName), StringComparison.OrdinalIgnoreCase));
                if (existingArtifact != null)
                {
                    // Remove then Add places the replacement at the end of the list, not at the
                    // old position.
                    _artifacts.Remove(existingArtifact);
                }

                _artifacts.Add(artifact);
            }
        }

        private string SanitizeArtifactFileName(string fileName)
        {
            // Null or empty names throw ArgumentNullException from inside the lookup, leaving the
            // list unchanged.
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException("Artifact file name cannot be empty.");
            }

            // Backslashes become forward slashes before trimming, so leading or trailing
            // separators of either kind are removed while inner ones stay.
            return fileName.Replace('\\', '/').Trim('/');
        }
    }
}
