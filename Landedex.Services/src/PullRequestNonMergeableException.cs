/*
 * An exception that carries only a message and has no members of its own.
 */
namespace Landedex.Services
{
    public class PullRequestNonMergeableException : System.Exception
    {
        public PullRequestNonMergeableException(string message) : base(message)
        {
        }
    }
}
