/*
 * Declares account lookup, update, registration and policy operations over Account entities. An
 * account can be found by numeric id, name, customer id, webhook id, or as a user's primary
 * account. Registering and joining are asynchronous and return the resulting AccountUser
 * membership, while the other members are synchronous. The retention policy members document
 * AccountPlanException for cases the account plan does not allow.
 */
using Landedex.Entities;
using Landedex.Models;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public interface IAccountService
    {
        /// <summary>
        /// Returns an IQueryable, so callers can compose further filters and projections before the
        /// query runs.
        /// </summary>
        IQueryable<Account> GetAccounts();

        /// <summary>
        /// This overload selects by numeric id; another overload of the same name looks up an
        /// account by a string name.
        /// </summary>
        Account GetAccount(int accountId);
        Account GetAccountByCustomerId(string customerId);
        Account GetAccountByWebhookId(string webhookId);
        Account GetAccount(string name);
        Account GetUserPrimaryAccount(User user);
        string GetEncryptionKey(Account account);

        Account UpdateAccountDetails(Account account, string newName, string timeZoneId);
        Account UpdateAccount(Account account);
        string GetWebhookUrl(Account account);
        /// <summary>
        /// Returns nothing, so any settings it reads can only reach the caller through the
        /// buildSettings argument.
        /// </summary>
        void GetSystemAccountBuildSettings(Account account, BuildEnvironmentSystemSettings buildSettings);
        void UpdateSystemAccountBuildSettings(Account account, BuildEnvironmentSystemSettings buildSettings);

        /// <exception cref="UserAlreadyExistsException"></exception>
        Task<AccountUser> RegisterAccount(
            string planId,
            string accountName,
            string fullName,
            string email,
            string password = null,
            string gitHubUsername = null,
            string bitBucketUsername = null,
            string vsoUsername = null,
            string gitLabUserId = null,
            bool subscribeCompanyUpdates = false,
            bool subscribeTechnicalUpdates = false,
            string clientIP = null,
            string recaptchaResponse = null,
            User existingUser = null,
            DateTime? oauthUserCreated = null,
            bool serverTrialRegistration = false,
            bool subscribeServerUpdates = false);

        /// <summary>
        /// Works like RegisterAccount, but is keyed by an invitation id instead of a plan id and
        /// account name. It has no server trial or server update options.
        /// </summary>
        Task<AccountUser> JoinAccount(
            string invitationId,
            string fullName,
            string email,
            string password = null,
            string gitHubUsername = null,
            string bitBucketUsername = null,
            string vsoUsername = null,
            string gitLabUserId = null,
            bool subscribeCompanyUpdates = false,
            bool subscribeTechnicalUpdates = false,
            string clientIP = null,
            string recaptchaResponse = null,
            User existingUser = null,
            DateTime? oauthUserCreated = null);

        /// <exception cref="AccountPlanException">Thrown when specified retention policy level is not allowed for the account plan.</exception>
        AccountRetentionPolicyModel GetAccountRetentionPolicy(Account account);

        /// <exception cref="AccountPlanException">Thrown when specified retention policy level is not allowed for the account plan.</exception>
        void UpdateAccountRetentionPolicy(Account account, UpdateAccountRetentionPolicyRequest request);

        /// <exception cref="AccountPlanException">Thrown when retention policy is not allowed for the account plan.</exception>
        void DeleteAccountRetentionPolicy(Account account);

        /// <summary>
        /// Reads security settings as a model, and the matching update below takes the same model
        /// type.
        /// </summary>
        AccountSecuritySettingsModel GetAccountSecuritySettings(Account account);

        void UpdateAccountSecuritySettings(Account account, AccountSecuritySettingsModel model);
    }
}
