/*
 * Declares user account operations: creation and lookup by ID, email or provider identity, account
 * memberships, credentials and password reset, email verification, API tokens, collaborator
 * invitations, notification settings and two-factor authentication. Most members are synchronous.
 * Only email change, the password reset message, email verification token generation and joining
 * an account return tasks.
 */
using Landedex.Entities;
using Landedex.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public interface IUserService
    {
        SessionUserModel ToSessionModel(User user);

        /// <summary>
        /// Only fullName and email are required; the password and each provider identity default to
        /// null.
        /// </summary>
        User CreateUser(string fullName, string email, string password = null, string gitHubUsername = null, string bitBucketUsername = null, string vsoUsername = null, string gitLabUserId = null);
        User GetUser(int userId);
        AccountUser GetSystemAccountMembership(int userId);
        AccountUser GetMembership(int accountId, int userId);
        /// <summary>
        /// This overload takes the user ID first and then an account name, the reverse order of the
        /// ID-based overload above.
        /// </summary>
        AccountUser GetMembership(int userId, string accountName);
        User GetUserByEmail(string email);
        User GetUserByGitHubUsername(string gitHubUsername);
        User GetUserByBitBucketUsername(string bitBucketUsername);
        User GetUserByVsoUsername(string vsoUsername);
        User GetUserByGitLabUserId(string gitLabUserId);
        IList<AccountUser> GetUserMemberships(int userId);
        User VerifyUser(string email, string password);
        void SetUserPassword(User user, string password);
        User UpdateUser(User user);
        void ChangeUserPassword(int userId, string oldPassword, string newPassword);
        Task<User> ChangeUserEmail(User user, string newEmail);
        /// <summary>
        /// Takes a reCAPTCHA response and client IP, the same pair of values that
        /// IRecaptchaService.VerifyRecaptchaResponse accepts.
        /// </summary>
        Task<User> SendPasswordResetMessage(string email, string recaptchaResponse, string clientIP);
        User GetUserByPasswordResetToken(string passwordResetToken);
        /// <summary>
        /// Takes the same token that GetUserByPasswordResetToken looks up.
        /// </summary>
        User ResetPassword(string passwordResetToken, string newPassword);
        Task GenerateEmailVerificationToken(User user, bool save, string sendEmailTemplate);
        User VerifyUserEmail(string token, string clientIP);
        User GetUserByApiToken(string token);
        ApiTokenModel GetApiToken(User user);
        ApiTokenModel GenerateApiToken(User user);
        Task<AccountUser> JoinAccountAsCollaborator(User user, string invitationId);
        UserNotificationsSettingsModel GetNotificationSettings(User user);
        void UpdateNotificationSettings(User user, UserNotificationsSettingsModel settings);
        UserTwoFactorSetupModel GetTwoFactorSetupModel(User user);
        User EnableTwoFactor(User user, UserTwoFactorSetupModel request);
        User DisableTwoFactor(User user);
        bool VerifyTwoFactor(User user, string authCode);
        IEnumerable<string> GetTwoFactorRecoveryCodes(User user);
    }
}
