/*
 * Stores the GitHub Marketplace purchase for an account, with the buyer's GitHub account, plan,
 * billing cycle and sender.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Landedex.Entities
{
    public class GitHubMarketplacePurchase
    {
        /// <summary>
        /// AccountId is both the key and the link to Account, so an account has at most one
        /// purchase, and Required keeps one from being saved without its account.
        /// </summary>
        [Key]
        public int AccountId { get; set; }

        [Required]
        public virtual Account Account { get; set; }

        public DateTimeOffset EffectiveDate { get; set; }

        public int GitHubAccountId { get; set; }

        public string GitHubAccountType { get; set; }

        public string GitHubAccountLogin { get; set; }

        /// <summary>
        /// Non-nullable here, while Plan.GitHubPlanId is nullable.
        /// </summary>
        public int GitHubPlanId { get; set; }

        public string GitHubBillingCycle { get; set; }

        public int SenderId { get; set; }

        public string SenderLogin { get; set; }

        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
    }
}
