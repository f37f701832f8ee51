/*
 * Pairs an HTTP clone URL with a runner token for GitLab.
 */
namespace Landedex.Models
{
    public class GitLabCloneSettings
    {
        public string HttpCloneUrl { get; set; }
        public string RunnerToken { get; set; }
    }
}
