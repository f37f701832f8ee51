namespace Landedex
{
    /// <summary>
    /// Thrown when the caller is known but lacks the right or authorization for the action.
    /// </summary>
    public class ForbiddenException : System.Exception
    {
        public ForbiddenException(string message) : base(message)
        {
        }
    }
}
