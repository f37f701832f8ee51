namespace Landedex
{
    /// <summary>
    /// Thrown when the caller is not signed in or may not access the account.
    /// </summary>
    public class UnauthorizedException : System.Exception
    {
        public UnauthorizedException(string message) : base(message)
        {
        }
    }
}
