/*
 * An exception that carries only a message and adds nothing beyond System.Exception.
 */
namespace Landedex.Services
{
    public class PullRequestClosedException : System.Exception
    {
        public PullRequestClosedException(string message) : base(message)
        {
        }
    }
}
