/*
 * Extension methods that flatten account and membership entities into view, event-log and session
 * models. The members read navigation properties such as Account, User, Role and Plan without null
 * checks, so callers must pass entities with those relations loaded. Both ToSessionModel overloads
 * share PopulateAccountSessionModel for the account-level fields. The membership overload then
 * adds ownership and role data on top.
 */
using System;
using Landedex.Entities;

namespace Landedex.Models
{
    public static class UserModelConverters
    {
        public static UserModel ToModel(this AccountUser user)
        {
            // GitHubTeam is read only when GitHubTeamId is set, so a member without a team gets a
            // null GitHubTeamName and the unloaded navigation is never touched.
            var model = new UserModel
            {
                AccountId = user.AccountId,
                AccountName = user.Account.Name,
                IsOwner = user.IsOwner,
                IsCollaborator = user.IsCollaborator,
                UserId = user.UserId,
                FullName = user.User.FullName,
                Email = user.User.Email,
                RoleId = user.RoleId,
                RoleName = user.Role.Name,
                GitHubTeamName = user.GitHubTeamId != null ? user.GitHubTeam.TeamName : null,
                TwoFactorAuthEnabled = user.User.TwoFactorAuthEnabled,
                Created = user.User.Created,
                Updated = user.User.Updated,
            };

            return model;
        }

        public static UserEventLogModel ToEventLogModel(this AccountUser user)
        {
            // A smaller projection than ToModel, with no account, role id or timestamps. It is
            // used where only identity and role name matter.
            var model = new UserEventLogModel
            {
                UserId = user.UserId,
                IsCollaborator = user.IsCollaborator,
                FullName = user.User.FullName,
                Email = user.User.Email,
                RoleName = user.Role.Name,
                GitHubTeamName = user.GitHubTeamId != null ? user.GitHubTeam.TeamName : null
            };

            return model;
        }

        public static SessionAccountModel ToSessionModel(this Account account)
        {
            var model = new SessionAccountModel();

            PopulateAccountSessionModel(model, account);

            return model;
        }

        public static SessionUserAccountModel ToSessionModel(this AccountUser membership)
        {
            // SessionUserAccountModel is passed as a SessionAccountModel below, so the shared
            // helper can fill its inherited account fields.
            var model = new SessionUserAccountModel();

            // Account-level fields are filled first; the membership-specific fields below are set
            // afterwards and are not touched by the helper.
            PopulateAccountSessionModel(model, membership.Account);

            model.IsOwner = membership.IsOwner;
            model.IsCollaborator = membership.IsCollaborator;
            model.RoleId = membership.RoleId;
            model.RoleName = membership.Role.Name;

            return model;
        }

        /// <summary>
        /// Copies plan limits from account.Plan, so Plan must be loaded as well as the account
        /// itself.
        /// </summary>
        private static void PopulateAccountSessionModel(SessionAccountModel model, Account account)
        {
            model.AccountId = account.AccountId;
            model.Name = account.Name;
            model.PlanId = account.PlanId;
            model.PlanStatus = account.PlanStatus;
            model.PlanStart = account.PlanStart;
            model.PlanEnd = account.PlanEnd;
            model.Unpaid = account.Unpaid;
            model.Unverified = account.Unverified;
            model.Blocked = account.Blocked;
            model.ManualPayments = account.ManualPayments;
            model.TimeZoneId = account.TimeZoneId;
            model.FeatureFlags = account.FeatureFlags;
            model.AllowCustomBuildEnvironment = account.AllowCustomBuildEnvironment;
            model.IsEnterprisePlan = account.Plan.IsEnterprise;
            model.ConcurrentJobs = account.Plan.ConcurrentJobs;
            model.PrivateCloudConcurrentJobs = account.Plan.PrivateCloudConcurrentJobs;
            model.Created = account.Created;
            model.Updated = account.Updated;

            // GitHubPlan is true for any marketplace purchase. GitHubPlanOrg is set only when the
            // purchasing GitHub account is an organization, compared case-insensitively, so a
            // personal-account purchase leaves it at its default.
            if (account.GitHubMarketplacePurchase is not null)
            {
                model.GitHubPlan = true;

                if (account.GitHubMarketplacePurchase.GitHubAccountType.Equals("Organization", StringComparison.OrdinalIgnoreCase))
                {
                    model.GitHubPlanOrg = account.GitHubMarketplacePurchase.GitHubAccountLogin;
                }
            }
        }
    }
}
