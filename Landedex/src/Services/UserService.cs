/*
 * Handles user records: creation and lookups, salted password hashes, reset and email-verification
 * tokens sent through the email service, encrypted API tokens, two-factor setup with TOTP and
 * recovery codes, joining accounts by invitation, and notification settings for each membership.
 * Most changing methods end in UpdateUser, which stamps Updated and commits the injected unit of
 * work. That one commit also saves other tracked changes, such as memberships and accounts changed
 * in the same call. CreateUser alone adds without committing. Settings come from
 * ISystemSettingsService: the application URL for links in messages and the email-change quota.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Utilities;
using Microsoft.EntityFrameworkCore;

namespace Landedex.Services
{
    public class UserService : IUserService
    {
        // A password reset link is good for one day.
        private static readonly TimeSpan PasswordResetTokenLifetime = TimeSpan.FromHours(24);

        private IUserRepository userRepository;
        private IAccountUserRepository accountUserRepository;
        private IUserInvitationRepository userInvitationRepository;
        private IEncryptionService encryptionService;
        private IOtpService otpService;
        private IEmailService emailService;
        private IRecaptchaService recaptchaService;
        private ISystemSettingsService systemSettings;
        private IAntiAbuseService antiAbuseService;
        /// <summary>
        /// Save commits through this object, so every repository change made during a call is
        /// written together.
        /// </summary>
        private IUnitOfWork unitOfWork;

        public UserService(IUserRepository userRepository, IAccountUserRepository accountUserRepository, IUserInvitationRepository userInvitationRepository,
            IEncryptionService encryptionService, IOtpService otpService, IEmailService emailService, IRecaptchaService recaptchaService,
            ISystemSettingsService systemSettings, IAntiAbuseService antiAbuseService, IUnitOfWork unitOfWork)
        {
            this.userRepository = userRepository;
            this.accountUserRepository = accountUserRepository;
            this.userInvitationRepository = userInvitationRepository;
            this.encryptionService = encryptionService;
            this.otpService = otpService;
            this.emailService = emailService;
            this.recaptchaService = recaptchaService;
            this.systemSettings = systemSettings;
            this.antiAbuseService = antiAbuseService;
            this.unitOfWork = unitOfWork;
        }

        public SessionUserModel ToSessionModel(User user)
        {
            return new SessionUserModel
            {
                UserId = user.UserId,
                Email = user.Email,
                GravatarHash = encryptionService.MD5(user.Email.Trim().ToLowerInvariant()),
                BitBucketUsername = user.BitBucketUsername,
                GitHubUsername = user.GitHubUsername,
                VsoUsername = user.VsoUsername,
                GitLabUserId = user.GitLabUserId,
                TwoFactorAuthEnabled = user.TwoFactorAuthEnabled,
                FullName = user.FullName,
                PageSize = user.PageSize,
                Created = user.Created,
                Updated = user.Updated
            };
        }

        /// <summary>
        /// The user is added to the unit of work; the caller commits it together with the
        /// memberships it creates.
        /// </summary>
        public User CreateUser(string fullName, string email, string password = null, string gitHubUsername = null, string bitBucketUsername = null, string vsoUsername = null, string gitLabUserId = null)
        {
            if (string.IsNullOrWhiteSpace(fullName))
            {
                throw new BusinessLogicException("User full name is required.");
            }
            if (string.IsNullOrWhiteSpace(email) || !System.Net.Mail.MailAddress.TryCreate(email, out var address) || address.Address != email.Trim())
            {
                throw new BusinessLogicException("Email address is not valid.");
            }
            // The trimmed form is what is stored and checked for duplicates.
            email = email.Trim();
            if (GetUserByEmail(email) != null)
            {
                throw new BusinessLogicException("A user with specified email address already exists.");
            }

            var user = new User
            {
                FullName = fullName,
                Email = email,
                GitHubUsername = gitHubUsername,
                BitBucketUsername = bitBucketUsername,
                VsoUsername = vsoUsername,
                GitLabUserId = gitLabUserId,
                Created = DateTime.UtcNow
            };
            // A null password leaves Salt and Password null, which marks a user who signs in only
            // through an external provider. An empty string instead reaches SetUserPassword and
            // throws.
            if (password != null)
            {
                SetUserPassword(user, password);
            }
            userRepository.Add(user);
            return user;
        }

        public User GetUser(int userId)
        {
            return userRepository.GetById(userId);
        }

        public AccountUser GetSystemAccountMembership(int userId)
        {
            // The system membership is the one whose account has IsAdmin set.
            return accountUserRepository.Get(m => m.UserId == userId && m.Account.IsAdmin);
        }

        public AccountUser GetMembership(int accountId, int userId)
        {
            return accountUserRepository.Get(m => m.AccountId == accountId && m.UserId == userId);
        }

        public AccountUser GetMembership(int userId, string accountName)
        {
            return accountUserRepository.Get(m => m.UserId == userId && m.Account.Name == accountName);
        }

        public User GetUserByEmail(string email)
        {
            // A null email returns null without a query.
            return email == null ? null : userRepository.Get(u => u.Email == email);
        }

        public User GetUserByGitHubUsername(string gitHubUsername)
        {
            return userRepository.Get(u => u.GitHubUsername == gitHubUsername);
        }

        public User GetUserByBitBucketUsername(string bitBucketUsername)
        {
            return userRepository.Get(u => u.BitBucketUsername == bitBucketUsername);
        }

        public User GetUserByVsoUsername(string vsoUsername)
        {
            return userRepository.Get(u => u.VsoUsername == vsoUsername);
        }

        public User GetUserByGitLabUserId(string gitLabUserId)
        {
            return userRepository.Get(u => u.GitLabUserId == gitLabUserId);
        }

        public IList<AccountUser> GetUserMemberships(int userId)
        {
            // Account and Role are loaded eagerly because callers such as GetNotificationSettings
            // read m.Account.Name.
            return accountUserRepository.GetMany(m => m.UserId == userId).Include(m => m.Account).Include(m => m.Role).ToList();
        }

        /// <summary>
        /// Returns null when there is no such user, the user has no password (external sign-in
        /// only), or the password does not match.
        /// </summary>
        public User VerifyUser(string email, string password)
        {
            var user = GetUserByEmail(email);
            // Any missing piece returns null before hashing, so a user without a password cannot
            // sign in this way.
            if (user == null || user.Password == null || user.Salt == null || password == null)
            {
                return null;
            }
            // The given password is hashed with the stored salt and compared with the stored hash.
            return PasswordMatches(user, password) ? user : null;
        }

        public void SetUserPassword(User user, string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                throw new BusinessLogicException("Password cannot be empty.");
            }
            // A new salt is made on every change, so setting the same password again produces a
            // different stored hash.
            user.Salt = encryptionService.GenerateSalt();
            user.Password = encryptionService.HashPassword(password, user.Salt);
        }

        public User UpdateUser(User user)
        {
            user.Updated = DateTime.UtcNow;
            userRepository.Update(user);
            Save();
            return user;
        }

        public void ChangeUserPassword(int userId, string oldPassword, string newPassword)
        {
            // Throws ResourceNotFoundException for an unknown id before any password check.
            var user = GetExistingUser(userId);
            // A user without a password (external sign-in) sets the first one without an old one.
            if (user.Password != null && (oldPassword == null || !PasswordMatches(user, oldPassword)))
            {
                throw new BusinessLogicException("Current password is not correct.");
            }
            // An empty new password throws here, before the user is changed or saved.
            SetUserPassword(user, newPassword);
            UpdateUser(user);
        }

        public async Task<User> ChangeUserEmail(User user, string newEmail)
        {
            // A change of case only, or the same address, returns at once without using the quota
            // or sending a message.
            if (string.Equals(user.Email, newEmail, StringComparison.OrdinalIgnoreCase))
            {
                return user;
            }
            if (GetUserByEmail(newEmail) != null)
            {
                throw new BusinessLogicException("A user with specified email address already exists.");
            }

            // Each change sends a verification message, so the number of changes is limited.
            var maxAttempts = systemSettings.GetAccountQuotasSettings().EmailChangeAttempts;
            // A null limit means no limit. With a limit of 3, a user who already has 3 attempts is
            // refused.
            if (maxAttempts.HasValue && await antiAbuseService.GetEmailChangeAttempts(user.UserId) >= maxAttempts.Value)
            {
                throw new BusinessLogicException("The number of email address changes has been exceeded. Please contact support.");
            }
            // The attempt is counted before the address changes, so a later failure, for example
            // in sending, still uses up one attempt.
            await antiAbuseService.IncrementEmailChangeAttempts(user.UserId, 1);

            user.Email = newEmail;
            user.UnverifiedEmail = true;
            // save is false, so the new token is sent first and then saved with the new address in
            // the single commit of UpdateUser.
            await GenerateEmailVerificationToken(user, false, "VerifyEmail");
            return UpdateUser(user);
        }

        public async Task<User> SendPasswordResetMessage(string email, string recaptchaResponse, string clientIP)
        {
            // The captcha is checked before any lookup, for known and unknown addresses alike.
            await recaptchaService.VerifyRecaptchaResponse(recaptchaResponse, clientIP);

            // An unknown address gets no message and no error, so addresses cannot be probed.
            var user = GetUserByEmail(email);
            if (user == null)
            {
                return null;
            }

            // A new 40-character token replaces any earlier one and is committed before the
            // message goes out, so the link works as soon as it arrives.
            user.ResetPasswordToken = StringExtensions.GenerateRandomString(40);
            user.ResetPasswordTokenIssued = DateTime.UtcNow;
            UpdateUser(user);

            await emailService.SendEmail(user.Email, user.FullName, "PasswordReset", new
            {
                name = user.FullName,
                resetLink = $"{ApplicationUrl}/reset-password/{user.ResetPasswordToken}"
            });
            return user;
        }

        public User GetUserByPasswordResetToken(string passwordResetToken)
        {
            if (string.IsNullOrEmpty(passwordResetToken))
            {
                return null;
            }
            var user = userRepository.Get(u => u.ResetPasswordToken == passwordResetToken);
            // A token issued 25 hours ago gives a difference over 24 hours and returns null.
            // Exactly 24 hours still passes, because the test is strictly greater.
            if (user == null || user.ResetPasswordTokenIssued == null || DateTime.UtcNow - user.ResetPasswordTokenIssued.Value > PasswordResetTokenLifetime)
            {
                return null;
            }
            return user;
        }

        public User ResetPassword(string passwordResetToken, string newPassword)
        {
            var user = GetUserByPasswordResetToken(passwordResetToken);
            if (user == null)
            {
                throw new BusinessLogicException("Password reset link is not valid or has expired.");
            }
            SetUserPassword(user, newPassword);
            // Clearing the token and its time means the same link cannot be used again.
            user.ResetPasswordToken = null;
            user.ResetPasswordTokenIssued = null;
            return UpdateUser(user);
        }

        public async Task GenerateEmailVerificationToken(User user, bool save, string sendEmailTemplate)
        {
            // A new token replaces the previous one, so links sent earlier stop matching.
            user.EmailVerificationToken = StringExtensions.GenerateRandomString(40);
            user.EmailVerificationTokenIssued = DateTime.UtcNow;
            // With save false, the caller must commit, as ChangeUserEmail does through UpdateUser.
            if (save)
            {
                UpdateUser(user);
            }

            // A null template only sets the token and sends nothing.
            if (sendEmailTemplate != null)
            {
                await emailService.SendEmail(user.Email, user.FullName, sendEmailTemplate, new
                {
                    name = user.FullName,
                    email = user.Email,
                    verifyLink = $"{ApplicationUrl}/verify-email/{user.EmailVerificationToken}"
                });
            }
        }

        /// <summary>
        /// Verifying the address also activates the accounts the user owns that wait for it.
        /// </summary>
        public User VerifyUserEmail(string token, string clientIP)
        {
            // An empty token is refused before the query, so it can never match a user whose token
            // is already cleared.
            var user = string.IsNullOrEmpty(token) ? null : userRepository.Get(u => u.EmailVerificationToken == token);
            if (user == null)
            {
                throw new ResourceNotFoundException("Email verification link is not valid or has already been used.");
            }

            user.UnverifiedEmail = false;
            user.EmailVerificationToken = null;
            user.EmailVerificationTokenIssued = null;
            user.VerificationEmailIPAddress = clientIP;
            // Owned accounts that are still unverified become verified. They are saved by the
            // commit in UpdateUser below.
            foreach (var membership in accountUserRepository.GetMany(m => m.UserId == user.UserId && m.IsOwner && m.Account.Unverified).Include(m => m.Account).ToList())
            {
                membership.Account.Unverified = false;
                membership.Account.Updated = DateTime.UtcNow;
            }
            return UpdateUser(user);
        }

        public User GetUserByApiToken(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }
            // The token is encrypted and compared with the stored ApiToken, so a match depends on
            // Encrypt returning the same text GenerateApiToken stored for that token.
            var encryptedToken = encryptionService.Encrypt(token);
            return userRepository.Get(u => u.ApiToken == encryptedToken);
        }

        public ApiTokenModel GetApiToken(User user)
        {
            if (user == null) throw new ArgumentNullException("user");
            // A user with no token gets one generated and saved on first request.
            if (string.IsNullOrEmpty(user.ApiToken))
            {
                return GenerateApiToken(user);
            }
            return new ApiTokenModel
            {
                Token = encryptionService.Decrypt(user.ApiToken),
                Generated = user.ApiTokenGenerated.Value
            };
        }

        /// <summary>
        /// User tokens start with "v2.", which is how authorization tells them from the
        /// per-account tokens of memberships.
        /// </summary>
        public ApiTokenModel GenerateApiToken(User user)
        {
            if (user == null) throw new ArgumentNullException("user");
            // The random part comes from the encryption service. Only the encrypted form is
            // stored, and the plain token is returned just in the model.
            var token = "v2." + encryptionService.GenerateApiToken(20);
            user.ApiToken = encryptionService.Encrypt(token);
            user.ApiTokenGenerated = DateTime.UtcNow;
            UpdateUser(user);
            return new ApiTokenModel
            {
                Token = token,
                Generated = user.ApiTokenGenerated.Value
            };
        }

        public async Task<AccountUser> JoinAccountAsCollaborator(User user, string invitationId)
        {
            var invitation = userInvitationRepository.Get(ui => ui.UserInvitationId == invitationId);
            if (invitation == null)
            {
                throw new ResourceNotFoundException("User invitation not found");
            }
            // Membership is checked by the invitation's account, so a second accept of any
            // invitation to that account is refused.
            if (GetMembership(invitation.AccountId, user.UserId) != null)
            {
                throw new BusinessLogicException("User is already a member of this account.");
            }

            var membership = new AccountUser
            {
                AccountId = invitation.AccountId,
                User = user,
                RoleId = invitation.RoleId,
                IsCollaborator = true
            };
            accountUserRepository.Add(membership);

            // The invitation is used up, so it no longer counts against the account.
            await antiAbuseService.IncrementAccountUserInvitations(invitation.AccountId, -1);
            userInvitationRepository.Delete(invitation);
            Save();
            return membership;
        }

        /// <summary>
        /// A membership that does not override the notifications shows the user's own settings.
        /// </summary>
        public UserNotificationsSettingsModel GetNotificationSettings(User user)
        {
            return new UserNotificationsSettingsModel
            {
                AccountProfiles = GetUserMemberships(user.UserId).Select(m =>
                {
                    // Only SuccessfulBuildNotification marks an override. The other fields are not
                    // consulted for this decision.
                    var overrideSettings = m.SuccessfulBuildNotification != null;
                    IHaveNotificationSettings settings = overrideSettings ? (IHaveNotificationSettings)m : user;
                    return new UserAccountNotificationSettingsModel
                    {
                        AccountId = m.AccountId,
                        Name = m.Account.Name,
                        OverrideSettings = overrideSettings,
                        SuccessfulBuildNotification = settings.SuccessfulBuildNotification,
                        FailedBuildNotification = settings.FailedBuildNotification,
                        NotifyWhenBuildStatusChangedOnly = settings.NotifyWhenBuildStatusChangedOnly,
                        SuccessfulDeploymentNotification = settings.SuccessfulDeploymentNotification,
                        FailedDeploymentNotification = settings.FailedDeploymentNotification,
                        NotifyWhenDeploymentStatusChangedOnly = settings.NotifyWhenDeploymentStatusChangedOnly
                    };
                }).ToList()
            };
        }

        /// <summary>
        /// Profiles that override go to their membership; the first one that does not sets the
        /// user's own settings, and the others then follow them.
        /// </summary>
        public void UpdateNotificationSettings(User user, UserNotificationsSettingsModel settings)
        {
            var memberships = GetUserMemberships(user.UserId);
            bool userSettingsSet = false;
            // A null profile list is treated as empty, and UpdateUser still runs.
            foreach (var profile in settings.AccountProfiles ?? new List<UserAccountNotificationSettingsModel>())
            {
                var membership = memberships.FirstOrDefault(m => m.AccountId == profile.AccountId);
                // Profiles for accounts the user is not a member of are skipped.
                if (membership == null) continue;

                if (profile.OverrideSettings)
                {
                    // The stored value is never null for an override, because an empty string is
                    // put in its place and null would read as no override.
                    CopyNotificationSettings(profile, membership);
                    // Null means "use the user's settings", so an override always stores a value.
                    membership.SuccessfulBuildNotification = membership.SuccessfulBuildNotification ?? "";
                }
                else
                {
                    // Clearing these fields makes the membership fall back to the user's settings
                    // when read.
                    membership.SuccessfulBuildNotification = membership.FailedBuildNotification = null;
                    membership.SuccessfulDeploymentNotification = membership.FailedDeploymentNotification = null;
                    // Only the first non-override profile sets the user's values. If A and then B
                    // both do not override, A's values are kept and B's are ignored.
                    if (!userSettingsSet)
                    {
                        CopyNotificationSettings(profile, user);
                        userSettingsSet = true;
                    }
                }
            }
            // One commit saves the user together with the membership changes made above.
            UpdateUser(user);
        }

        public UserTwoFactorSetupModel GetTwoFactorSetupModel(User user)
        {
            // A new secret is made on each call and is not stored. The client must send it back to
            // EnableTwoFactor.
            var secretKey = otpService.GenerateSecretKey();
            return new UserTwoFactorSetupModel
            {
                SecretKey = secretKey,
                FormattedSecretKey = otpService.FormatSecretKey(secretKey),
                QrCodeUrl = otpService.GetQrCodeUrl(secretKey, "LandeDex", user.Email),
                RecoveryCodes = otpService.GenerateRecoveryCodes().ToArray()
            };
        }

        public User EnableTwoFactor(User user, UserTwoFactorSetupModel request)
        {
            if (request == null || string.IsNullOrEmpty(request.SecretKey) || request.RecoveryCodes == null || request.RecoveryCodes.Length == 0)
            {
                throw new BusinessLogicException("Two-factor secret key and recovery codes are required.");
            }
            // The code must be valid for the secret the client sends, which shows the app was set
            // up with it before anything is saved.
            if (!otpService.ValidateTotp(request.SecretKey, request.AuthCode))
            {
                throw new BusinessLogicException("Authentication code is not valid.");
            }
            user.TwoFactorAuthEnabled = true;
            user.TwoFactorAuthKey = encryptionService.Encrypt(request.SecretKey);
            // The codes are joined with ';' and encrypted as one string. GetTwoFactorRecoveryCodes
            // splits on the same character.
            user.TwoFactorAuthRecoveryCodes = encryptionService.Encrypt(string.Join(";", request.RecoveryCodes));
            return UpdateUser(user);
        }

        public User DisableTwoFactor(User user)
        {
            user.TwoFactorAuthEnabled = false;
            user.TwoFactorAuthKey = null;
            user.TwoFactorAuthRecoveryCodes = null;
            return UpdateUser(user);
        }

        /// <summary>
        /// A code from the authenticator app, or one of the recovery codes, which is then used up.
        /// </summary>
        public bool VerifyTwoFactor(User user, string authCode)
        {
            // A disabled user or a blank code fails without decrypting anything.
            if (!user.TwoFactorAuthEnabled || string.IsNullOrWhiteSpace(authCode))
            {
                return false;
            }
            // An app code is checked first and leaves the recovery codes unchanged.
            if (otpService.ValidateTotp(encryptionService.Decrypt(user.TwoFactorAuthKey), authCode))
            {
                return true;
            }

            var recoveryCodes = GetTwoFactorRecoveryCodes(user).ToList();
            // Input is trimmed and lowercased, so it matches only stored codes in lowercase.
            var code = authCode.Trim().ToLowerInvariant();
            // Remove drops one occurrence. The rest are saved so that this code cannot be used
            // again.
            if (recoveryCodes.Remove(code))
            {
                user.TwoFactorAuthRecoveryCodes = encryptionService.Encrypt(string.Join(";", recoveryCodes));
                UpdateUser(user);
                return true;
            }
            return false;
        }

        public IEnumerable<string> GetTwoFactorRecoveryCodes(User user)
        {
            if (string.IsNullOrEmpty(user.TwoFactorAuthRecoveryCodes))
            {
                return new string[0];
            }
            // Empty entries are dropped, so a stored empty list yields no codes.
            return encryptionService.Decrypt(user.TwoFactorAuthRecoveryCodes).Split(';', StringSplitOptions.RemoveEmptyEntries);
        }

        private bool PasswordMatches(User user, string password)
        {
            var hash = encryptionService.HashPassword(password, user.Salt);
            // FixedTimeEquals compares equal-length byte arrays in time that does not depend on
            // where they differ.
            return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(hash), Encoding.UTF8.GetBytes(user.Password));
        }

        private User GetExistingUser(int userId)
        {
            var user = GetUser(userId);
            if (user == null)
            {
                // The id is passed as a format argument for the message.
                throw new ResourceNotFoundException("User with ID={0} was not found", userId);
            }
            return user;
        }

        /// <summary>
        /// The target is a membership or a user; both carry the same notification settings.
        /// </summary>
        private static void CopyNotificationSettings(UserAccountNotificationSettingsModel profile, dynamic target)
        {
            // target is dynamic, so these assignments bind at run time. Both User and AccountUser
            // must have properties with these names.
            target.SuccessfulBuildNotification = profile.SuccessfulBuildNotification;
            target.FailedBuildNotification = profile.FailedBuildNotification;
            target.NotifyWhenBuildStatusChangedOnly = profile.NotifyWhenBuildStatusChangedOnly;
            target.SuccessfulDeploymentNotification = profile.SuccessfulDeploymentNotification;
            target.FailedDeploymentNotification = profile.FailedDeploymentNotification;
            target.NotifyWhenDeploymentStatusChangedOnly = profile.NotifyWhenDeploymentStatusChangedOnly;
        }

        /// <summary>
        /// A null URL becomes empty and a trailing '/' is removed, so the paths added in messages
        /// join with a single slash.
        /// </summary>
        private string ApplicationUrl => (systemSettings.GetGeneralSettings().ApplicationUrl ?? "").TrimEnd('/');

        private void Save()
        {
            // Commits all pending changes of the shared unit of work, not only the user.
            unitOfWork.Commit();
        }
    }
}
