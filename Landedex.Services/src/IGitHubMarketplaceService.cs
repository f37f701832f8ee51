/*
 * Handles GitHub Marketplace plans: it reads a new user's purchase with their OAuth token, applies
 * it to an account, and changes or cancels a plan by GitHub account id.
 */
using Landedex.Entities;
using System;
using System.Threading.Tasks;

namespace Landedex.Services;

public interface IGitHubMarketplaceService
{
    Task<GitHubMarketplacePurchase> GetNewUserPurchase(string oauthToken);
    Task PurchasePlan(Account account, GitHubMarketplacePurchase githubPurchase);
    Task ChangePlan(int gitHubAccountId, DateTime effectiveDate, int gitHubPlanId, string billingCycle, int senderId, string senderLogin);
    Task CancelPlan(int gitHubAccountId);
}
