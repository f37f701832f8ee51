namespace Landedex
{
    /// <summary>
    /// Thrown when an account that has not been activated yet tries an action that needs it.
    /// </summary>
    public class AccountUnverifiedException : System.Exception
    {
        public AccountUnverifiedException(string message) : base(message)
        {
        }
    }
}
