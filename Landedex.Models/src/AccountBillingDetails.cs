namespace Landedex.Models
{
    /// <summary>
    /// Billing details of an account.
    /// </summary>
    public class AccountBillingDetails
    {
    }
}
