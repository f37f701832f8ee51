/*
 * String constants naming version-control systems; Tfvc appears only here, not in
 * ProjectRepositoryProvider.
 */
namespace Landedex.BuildAgent.Models
{
    public class ProjectRepositoryScm
    {
        public const string Git = "git";
        public const string Mercurial = "mercurial";
        public const string Tfvc = "tfvc";
        public const string Subversion = "subversion";
    }
}
