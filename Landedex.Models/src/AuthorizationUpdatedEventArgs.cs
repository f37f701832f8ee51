/*
 * Event data naming the account, the provider and whether that provider's authorization is
 * enabled.
 */
namespace Landedex.Models
{
    public class AuthorizationUpdatedEventArgs
    {
        public int AccountId { get; set; }
        public string ProviderName { get; set; }
        public bool Enabled { get; set; }
    }
}
