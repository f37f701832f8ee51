namespace Landedex
{
    /// <summary>
    /// Thrown when a requested resource does not exist or the caller may not see it. The message
    /// is a format string filled from args.
    /// </summary>
    public class ResourceNotFoundException : System.Exception
    {
        public ResourceNotFoundException(string message, params object[] args) : base(args != null && args.Length > 0 ? string.Format(message, args) : message)
        {
        }
    }
}
