/*
 * Extends VcsRepository with string repository and project ids on top of it.
 */
namespace Landedex.Models
{
    public class VsoGitRepository : VcsRepository
    {
        public string RepositoryId { get; set; }
        public string ProjectId { get; set; }
    }
}
