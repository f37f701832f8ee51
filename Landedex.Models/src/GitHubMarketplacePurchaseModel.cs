/*
 * Describes a GitHub Marketplace purchase: the buying account's id, type and login, plus the plan
 * id and billing cycle.
 */
namespace Landedex.Models
{
    public class GitHubMarketplacePurchaseModel
    {
        public int GitHubAccountId { get; set; }
        public string GitHubAccountType { get; set; }
        public string GitHubAccountLogin { get; set; }
        public int GitHubPlanId { get; set; }
        public string GitHubBillingCycle { get; set; }
    }
}
