namespace Landedex
{
    /// <summary>
    /// Thrown when a request breaks a rule of the service; the message is shown to the user. It is
    /// a format string filled from args.
    /// </summary>
    public class BusinessLogicException : System.Exception
    {
        public BusinessLogicException(string message, params object[] args) : base(args != null && args.Length > 0 ? string.Format(message, args) : message)
        {
        }

        public BusinessLogicException(string message, System.Exception innerException) : base(message, innerException)
        {
        }
    }
}
