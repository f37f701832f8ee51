/*
 * String constants naming repository hosting services and generic version-control kinds.
 */
namespace Landedex.BuildAgent.Models
{
    public class ProjectRepositoryProvider
    {
        public const string GitHub = "gitHub";
        public const string BitBucket = "bitBucket";
        public const string Kiln = "kiln";
        public const string Vso = "vso";
        public const string GitLab = "gitLab";
        public const string GitHubEnterprise = "gitHubEnterprise";
        public const string Stash = "stash";

        /// <summary>
        /// These three generic values use the same strings as the matching constants in
        /// ProjectRepositoryScm.
        /// </summary>
        public const string Git = "git";
        public const string Mercurial = "mercurial";
        public const string Subversion = "subversion";
    }
}
