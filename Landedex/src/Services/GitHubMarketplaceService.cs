/*
 * Links GitHub Marketplace purchases to accounts and keeps each account's plan in step with them.
 * GetNewUserPurchase finds an unrecorded purchase for a signed-in GitHub user, and PurchasePlan
 * attaches such a purchase to an account. ChangePlan and CancelPlan act on an already stored
 * purchase, found by its GitHub account id. Each of these three picks a local plan (the free plan
 * on cancel) and copies its limits onto the account through UpdateAccountWithPlan. Each then
 * commits the unit of work, sends a notification email and raises an account-updated event. A
 * missing purchase, or a plan that FindPlan cannot match, is logged and thrown before anything is
 * changed.
 */
using System;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Vcs.GitHub;
using System.Diagnostics;


namespace Landedex.Services
{
    public class GitHubMarketplaceService : IGitHubMarketplaceService
    {
        private IAccountEvents accountEvents;
        private ISystemSettingsService systemSettings;
        private IUnitOfWork unitOfwork;
        private IGitHubMarketplacePurchaseRepository marketplaceRepository;
        private IPlanRepository planRepository;
        private readonly IEmailService emailService;

        public GitHubMarketplaceService(IAccountEvents accountEvents, ISystemSettingsService systemSettings, IGitHubMarketplacePurchaseRepository marketplaceRepository, IPlanRepository planRepository, IEmailService emailService, IUnitOfWork unitOfwork)
        {
            this.accountEvents = accountEvents;
            this.systemSettings = systemSettings;
            this.marketplaceRepository = marketplaceRepository;
            this.planRepository = planRepository;
            this.unitOfwork = unitOfwork;
            this.emailService = emailService;
        }

        /// <summary>
        /// Returns the first GitHub purchase whose GitHub account id has no stored record, as a new
        /// unsaved entity stamped with the current UTC time. Returns null when the user has no
        /// purchases or all are already stored. Example: with purchases for ids 10 and 20 and only
        /// 10 stored, the one for 20 is returned.
        /// </summary>
        public async Task<GitHubMarketplacePurchase> GetNewUserPurchase(string oauthToken)
        {
            var github = new GitHubApi(oauthToken, null);
            var userPurchases = await github.GetMarketplaceUserPurchases();

            foreach (var userPurchase in userPurchases)
            {
                var dbPurchase = marketplaceRepository.Get(p => p.GitHubAccountId == userPurchase.GitHubAccountId);
                if (dbPurchase == null)
                {
                    return new GitHubMarketplacePurchase
                    {
                        EffectiveDate = (DateTimeOffset)DateTime.UtcNow,
                        GitHubAccountId = userPurchase.GitHubAccountId,
                        GitHubAccountType = userPurchase.GitHubAccountType,
                        GitHubAccountLogin = userPurchase.GitHubAccountLogin,
                        GitHubPlanId = userPurchase.GitHubPlanId,
                        GitHubBillingCycle = userPurchase.GitHubBillingCycle,
                        Created = (DateTimeOffset)DateTime.UtcNow
                    };
                }
            }

            return null;
        }

        public async Task PurchasePlan(Account account, GitHubMarketplacePurchase marketplacePurchase)
        {
            Trace.TraceInformation("GitHub Marketplace purchase plan: gitHubAccountId={0}, gitHubPlanID={1}, billingCycle={2}", marketplacePurchase.GitHubAccountId, marketplacePurchase.GitHubPlanId, marketplacePurchase.GitHubBillingCycle);
            var plan = FindPlan(marketplacePurchase.GitHubPlanId, marketplacePurchase.GitHubBillingCycle);

            if (plan == null)
            {
                Trace.TraceError("GitHub Marketplace purchase plan: GitHubAccountId={0} cannot find LandeDex plan for gitHubPlanID={1}, billingCycle={2}", marketplacePurchase.GitHubAccountId, marketplacePurchase.GitHubPlanId, marketplacePurchase.GitHubBillingCycle);
                throw new System.ArgumentException("GitHub Marketplace signup error: LandeDex plan not found.");
            }

            // Only accounts on the free plan or in trial can take a Marketplace purchase. An
            // account on any other active plan is refused, so its existing plan is not replaced.
            if (account.PlanId != "free" &&
                account.PlanStatus != "trial")
            {
                Trace.TraceError("GitHub Marketplace purchase plan (GitHubAccountId={0}) LandeDex account {1} already has {2} plan assigned.", marketplacePurchase.GitHubAccountId, account.AccountId, account.PlanId);
                throw new ResourceAlreadyExistsException($"Cannot assign '{plan.Name}' GitHub purchase to LandeDex account '{account.Name}' because it already has active '{account.Plan.Name}' subscription.");
            }

            account.GitHubMarketplacePurchase = marketplacePurchase;
            // UpdateAccountWithPlan commits, and Save commits again. The email and the event
            // follow only once those commits return.
            UpdateAccountWithPlan(account, plan);
            Save();

            var emailSettings = systemSettings.GetEmailSettings();
            // The notification goes to the system notifications address, not to the account, using
            // the named template with the account and new plan ids.
            await emailService.SendEmail(emailSettings.NotificationsEmail, null, "GitHubSubscriptionCreated", new
            {
                AccountId = account.AccountId,
                AccountName = account.Name,
                PlanId = account.PlanId
            });

            // Publishes the refreshed session model so listeners see the new plan.
            await accountEvents.AccountUpdated(account.AccountId, account.ToSessionModel());
        }

        public async Task ChangePlan(int gitHubAccountId, DateTime effectiveDate, int gitHubPlanId, string billingCycle, int senderId, string senderLogin)
        {
            Trace.TraceInformation("GitHub Marketplace change plan: gitHubAccountId={0}, gitHubPlanID={1}, billingCycle={2}", gitHubAccountId, gitHubPlanId, billingCycle);
            var purchase = marketplaceRepository.Get(p => p.GitHubAccountId == gitHubAccountId);

            if (purchase == null)
            {
                Trace.TraceError("GitHub Marketplace change plan: no purchase found with GitHubAccountId={0}", gitHubAccountId);
                throw new ArgumentException($"LandeDex account associated with GitHub AccountId={gitHubAccountId} does not exist.");
            }

            // The same GitHub plan with the same billing cycle counts as no change and is
            // rejected. The same plan with a different cycle is allowed, for example plan 7
            // monthly to plan 7 yearly.
            if (purchase.GitHubPlanId == gitHubPlanId && purchase.GitHubBillingCycle == billingCycle)
            {
                Trace.TraceError("GitHub Marketplace change plan: GitHubAccountId={0} cannot be upgraded to the same plan (gitHubPlanID={1}, billingCycle={2})", gitHubAccountId, gitHubPlanId, billingCycle);
                throw new ResourceAlreadyExistsException($"LandeDex account cannot be upgraded to the same plan (gitHubPlanID={gitHubPlanId}, billingCycle={billingCycle})");
            }

            var account = purchase.Account;
            // Captured before UpdateAccountWithPlan overwrites it, for the email's old-plan field.
            var oldPlanId = account.PlanId;
            var plan = FindPlan(gitHubPlanId, billingCycle);

            if (plan == null)
            {
                Trace.TraceError("GitHub Marketplace change plan: GitHubAccountId={0} cannot find LandeDex plan for gitHubPlanID={1}, billingCycle={2}", gitHubAccountId, gitHubPlanId, billingCycle);
                throw new ArgumentException($"LandeDex plan with GitHubPlanId={gitHubPlanId} not found.");
            }

            // The effective date and sender details come from the GitHub event, and Updated is
            // stamped with the current UTC time.
            account.GitHubMarketplacePurchase.EffectiveDate = effectiveDate;
            account.GitHubMarketplacePurchase.GitHubPlanId = gitHubPlanId;
            account.GitHubMarketplacePurchase.GitHubBillingCycle = billingCycle;
            account.GitHubMarketplacePurchase.SenderId = senderId;
            account.GitHubMarketplacePurchase.SenderLogin = senderLogin;
            account.GitHubMarketplacePurchase.Updated = (DateTimeOffset)DateTime.UtcNow;
            UpdateAccountWithPlan(account, plan);
            Save();

            var emailSettings = systemSettings.GetEmailSettings();
            await emailService.SendEmail(emailSettings.NotificationsEmail, null, "GitHubSubscriptionUpdated", new
            {
                AccountId = account.AccountId,
                AccountName = account.Name,
                OldPlanId = oldPlanId,
                NewPlanId = account.PlanId
            });

            await accountEvents.AccountUpdated(account.AccountId, account.ToSessionModel());
        }

        public async Task CancelPlan(int gitHubAccountId)
        {
            Trace.TraceInformation("GitHub Marketplace cancel plan: gitHubAccountId={0}", gitHubAccountId);
            var purchase = marketplaceRepository.Get(p => p.GitHubAccountId == gitHubAccountId);

            if (purchase == null)
            {
                Trace.TraceError("GitHub Marketplace cancel plan: no purchase found with GitHubAccountId={0}", gitHubAccountId);
                throw new ArgumentException($"LandeDex account associated with GitHub AccountId={gitHubAccountId} does not exist.");
            }

            var account = purchase.Account;
            var oldPlanId = account.PlanId;

            // The purchase row is removed before the plan change, and the commits that follow
            // store both.
            marketplaceRepository.Delete(purchase);

            // Depends on a stored plan with id 'free', whose fields are read in
            // UpdateAccountWithPlan.
            var plan = planRepository.Get(p => p.PlanId == "free");
            UpdateAccountWithPlan(account, plan);
            Save();

            var emailSettings = systemSettings.GetEmailSettings();
            await emailService.SendEmail(emailSettings.NotificationsEmail, null, "GitHubSubscriptionCancelled", new
            {
                AccountId = account.AccountId,
                AccountName = account.Name,
                OldPlanId = oldPlanId
            });

            await accountEvents.AccountUpdated(account.AccountId, account.ToSessionModel());
        }

        /// <summary>
        /// Overwrites the account's plan dates and limits from the plan. PlanStart becomes now,
        /// PlanEnd and CancellationDate are cleared, status becomes active and the unpaid flag is
        /// cleared.
        /// </summary>
        private void UpdateAccountWithPlan(Account account, Plan plan)
        {
            account.PlanId = plan.PlanId;
            account.PlanStart = (DateTimeOffset)DateTime.UtcNow;
            account.PlanEnd = null;
            account.PlanStatus = "active";
            account.DefaultBuildWorkerImageId = plan.DefaultBuildWorkerImageId;
            account.BuildCloudName = plan.BuildCloudName;
            account.BuildCacheSize = plan.BuildCacheSize;
            account.ScheduledBuildsAllowed = plan.ScheduledBuildsAllowed;
            account.AccountQuotas = plan.AccountQuotas;
            account.BuildQuotas = plan.BuildQuotas;
            account.WorkerConfig = plan.WorkerConfig;
            account.ArtifactStorageSize = plan.ArtifactStorageSize;
            account.BuildTimeoutMinutes = plan.BuildTimeoutMinutes;
            // Custom build environments follow private cloud capacity: a plan with 2 concurrent
            // private jobs enables them, and one with 0 disables them.
            account.AllowCustomBuildEnvironment = plan.PrivateCloudConcurrentJobs > 0;
            account.CancellationDate = null;
            account.Unpaid = false;
            account.Updated = (DateTimeOffset)DateTime.UtcNow;

            // Accounts moving to either open-source GitHub plan keep their current blocked flag;
            // every other plan unblocks them.
            if (plan.PlanId != "github_oss_monthly" && plan.PlanId != "github_oss_yearly")
            {
                account.Blocked = false;
            }

            // Commits on its own, so a caller's following Save runs a second commit.
            Save();
        }

        private Plan FindPlan(int gitHubPlanId, string billingCycle)
        {
            // Only 'monthly' maps to 'month'. Any other value, including 'yearly', null or a
            // misspelling, is matched as 'year'.
            var interval = billingCycle == "monthly" ? "month" : "year";
            return planRepository.Get(p => p.GitHubPlanId == gitHubPlanId && p.Interval == interval);
        }

        private void Save()
        {
            unitOfwork.Commit();
        }
    }
}
