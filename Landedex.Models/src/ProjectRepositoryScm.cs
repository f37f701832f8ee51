namespace Landedex.Models
{
    /// <summary>
    /// Project repository version control system.
    /// </summary>
    public class ProjectRepositoryScm
    {
        /// <summary>
        /// Git
        /// </summary>
        public const string Git = "git";

        /// <summary>
        /// Mercurial
        /// </summary>
        public const string Mercurial = "mercurial";

        /// <summary>
        /// Team Foundation Version Control
        /// </summary>
        public const string Tfvc = "tfvc";

        /// <summary>
        /// Subversion
        /// </summary>
        public const string Subversion = "subversion";
    }
}
