namespace Landedex
{
    /// <summary>
    /// Thrown when a blocked account tries to change anything.
    /// </summary>
    public class AccountBlockedException : System.Exception
    {
        public AccountBlockedException() : base("Account is blocked.")
        {
        }
    }
}
