namespace Landedex.Models
{
    /// <summary>
    /// Project repository provider.
    /// </summary>
    public class ProjectRepositoryProvider
    {
        /// <summary>
        /// GitHub
        /// </summary>
        public const string GitHub = "gitHub";

        /// <summary>
        /// BitBucket
        /// </summary>
        public const string BitBucket = "bitBucket";

        /// <summary>
        /// Kiln
        /// </summary>
        public const string Kiln = "kiln";

        /// <summary>
        /// Azure Repos
        /// </summary>
        public const string Vso = "vso";

        /// <summary>
        /// GitLab
        /// </summary>
        public const string GitLab = "gitLab";

        /// <summary>
        /// GitLab Enterprise
        /// </summary>
        public const string GitLabEnterprise = "gitLabEnterprise";

        /// <summary>
        /// GitHub Enterprise
        /// </summary>
        public const string GitHubEnterprise = "gitHubEnterprise";

        /// <summary>
        /// Gitea
        /// </summary>
        public const string Gitea = "gitea";

        /// <summary>
        /// Stash
        /// </summary>
        public const string Stash = "stash";

        /// <summary>
        /// Generic Git
        /// </summary>
        public const string Git = "git";

        /// <summary>
        /// Generic Mercurial
        /// </summary>
        public const string Mercurial = "mercurial";

        /// <summary>
        /// Generic Subversion
        /// </summary>
        public const string Subversion = "subversion";
    }
}
