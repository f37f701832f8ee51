/*
 * Handles account lookup, self-service registration, joining an account through an invitation, and
 * per-account settings: encryption key, webhook URL, build limits, retention policy and login
 * methods. Writes go through the repositories and are committed by Save, which calls the unit of
 * work's Commit. UpdateAccount stamps Updated before saving, and the lazy setup in
 * GetEncryptionKey and GetWebhookUrl relies on it. RegisterAccount and JoinAccount run nearly the
 * same screening order: reCAPTCHA for password sign-ups, disposable-email and IP blacklist checks,
 * duplicate email, then a free-email account-age or spam-domain test. Every screening step, and
 * the name-taken check, is skipped when an existing user is passed in. A registration that fails
 * screening is still created but marked Blocked, while a join that fails it throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Landedex.Models;
using Landedex.Utilities;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

using Landedex.Entities;
using Landedex.Repositories;

namespace Landedex.Services
{
    public class AccountService : IAccountService
    {
        /// <summary>
        /// Injected collaborators, all set once in the constructor and read by every method below.
        /// </summary>
        IApplicationSettings appSettings;
        ISystemSettingsService systemSettings;
        IEncryptionService encryptionService;
        IEmailService emailService;
        ISecurityContext securityContext;
        IAccountRepository accountRepository;
        IUserRepository userRepository;
        IUserInvitationRepository userInvitationRepository;
        IAccountUserRepository accountUserRepository;
        IUnitOfWork unitOfWork;
        IUserService userService;
        IRoleService roleService;
        ICacheService cache;
        IPlanRepository planRepository;
        IRecaptchaService recaptchaService;
        IAntiAbuseService antiAbuseService;
        IAccountRetentionPolicyRepository accountRetentionPolicyRepository;
        IEventLogService eventLog;

        /// <summary>
        /// Stores each dependency as given; nothing is resolved or checked here.
        /// </summary>
        public AccountService(IApplicationSettings appSettings, 
            ISystemSettingsService systemSettings,
            IEncryptionService encryptionService, 
            IEmailService emailService,
            ISecurityContext securityContext, 
            IAccountRepository accountRepository,
            IAccountUserRepository accountUserRepository,
            IUserRepository userRepository, 
            IUserInvitationRepository userInvitationRepository,
            IUnitOfWork unitOfWork, 
            IUserService userService, 
            IRoleService roleService,
            ICacheService cache,
            IPlanRepository planRepository,
            IRecaptchaService recaptchaService,
            IAntiAbuseService antiAbuseService,    
            IAccountRetentionPolicyRepository accountRetentionPolicyRepository,        
            IEventLogService eventLog)
        {
            this.appSettings = appSettings;
            this.systemSettings = systemSettings;
            this.encryptionService = encryptionService;
            this.securityContext = securityContext; 
            this.emailService = emailService;
            this.accountRepository = accountRepository;
            this.userRepository = userRepository;
            this.userInvitationRepository = userInvitationRepository;
            this.accountUserRepository = accountUserRepository;
            this.unitOfWork = unitOfWork;
            this.userService = userService;
            this.roleService = roleService;
            this.cache = cache;
            this.planRepository = planRepository;
            this.recaptchaService = recaptchaService;
            this.antiAbuseService = antiAbuseService;
            this.accountRetentionPolicyRepository = accountRetentionPolicyRepository;
            this.eventLog = eventLog;
        }

        /// <summary>
        /// Returns the repository query itself, so callers can add filters before it runs.
        /// </summary>
        public IQueryable<Account> GetAccounts()
        {
            return accountRepository.GetAll();
        }

        /// <summary>
        /// Throws ResourceNotFoundException instead of returning null, so callers can use the
        /// result without a null check.
        /// </summary>
        public Account GetAccount(int accountId)
        {
            var account = accountRepository.GetById(accountId);
            if (account == null)
            {
                throw new ResourceNotFoundException("Account with ID={0} was not found", accountId);
            }
            return account;
        }

        /// <summary>
        /// Matches the name exactly as stored and throws when no account has it.
        /// </summary>
        public Account GetAccount(string name)
        {
            var account = accountRepository.Get(a => a.Name == name);
            if (account == null)
            {
                throw new ResourceNotFoundException("Account '{0}' was not found", name);
            }
            return account;
        }

        /// <summary>
        /// Unlike GetAccount, returns null when nothing matches, so callers must check the result.
        /// </summary>
        public Account GetAccountByCustomerId(string customerId)
        {
            var account = accountRepository.Get(a => a.CustomerId == customerId);
            return account;
        }

        /// <summary>
        /// Resolves the WebhookId that GetWebhookUrl generates and embeds in the URL; returns null
        /// for an unknown ID.
        /// </summary>
        public Account GetAccountByWebhookId(string webhookId)
        {
            var account = accountRepository.Get(a => a.WebhookId == webhookId);
            return account;
        }

        /// <summary>
        /// The primary account is found through the membership that is not a collaborator.
        /// RegisterAccount marks a brand-new user's membership that way, while a registration by an
        /// existing user makes that user a collaborator on the new account. A user with no such
        /// membership causes a BusinessLogicException.
        /// </summary>
        public Account GetUserPrimaryAccount(User user)
        {
            var accountUser = accountUserRepository.Get(m => m.UserId == user.UserId && !m.IsCollaborator);
            if (accountUser == null)
            {
                throw new BusinessLogicException("This is really weird. User {0} is not assigned to any particular account.", user.Email);
            }
            return accountUser.Account;
        }

        /// <summary>
        /// The key is stored encrypted on the account and handed back in plain form. Callers get
        /// the same key on every call once it has been generated.
        /// </summary>
        public string GetEncryptionKey(Account account)
        {
            if (string.IsNullOrEmpty(account.EncryptionKey))
            {
                // autoupdate legacy accounts
                var encryptionKey = encryptionService.GenerateRandomKey();
                // Only the encrypted form is stored; UpdateAccount commits it at once, so a second
                // call decrypts this value instead of making a new key.
                account.EncryptionKey = encryptionService.Encrypt(encryptionKey);
                UpdateAccount(account);
                return encryptionKey;
            }
            else
            {
                // Existing keys are decrypted on every call; nothing is cached.
                return encryptionService.Decrypt(account.EncryptionKey);
            }
        }

        /// <summary>
        /// Renames the account and sets its time zone, then writes an account event that names the
        /// acting user.
        /// </summary>
        public Account UpdateAccountDetails(Account account, string newName, string timeZoneId)
        {
            // The account's own ID is excluded from the check, so saving an unchanged name does
            // not count as a clash.
            if (IsAccountNameTaken(newName, account.AccountId))
            {
                throw new BusinessLogicException("Account with such name already exists. Please choose a different name.");
            }

            account.Name = newName;
            account.TimeZoneId = timeZoneId;

            // UpdateAccount stamps Updated and commits before the event is logged, so a failed
            // commit leaves no log entry.
            var result = UpdateAccount(account);

            // Reads securityContext.User, so this method needs a signed-in user.
            eventLog.Info(EventLogSource.Account, account.AccountId,
                $"Account details updated by <user-details id=\"{securityContext.User.UserId}\"></user-details>",
                UserModelConverters.ToSessionModel(account));

            return result;
        }

        /// <summary>
        /// Used by every path here that changes an account and must persist it at once.
        /// </summary>
        public Account UpdateAccount(Account account)
        {
            account.Updated = DateTimeOffset.UtcNow;
            accountRepository.Update(account);
            Save();
            return account;
        }

        /// <summary>
        /// A null password marks an OAuth sign-up. Checks run in this order: on-premise refusal,
        /// reCAPTCHA, disposable email, blacklisted IP, duplicate email. Then the account gets its
        /// name, verification flag and block state, copies its plan's limits, gets two system
        /// roles, and is linked to a new or existing user as owner. A new user receives a welcome
        /// email. Every entity is built before the single Save at the end.
        /// </summary>
        public async Task<AccountUser> RegisterAccount(string planId, string accountName, string fullName, string email, string password = null, string gitHubUsername = null, string bitBucketUsername = null, string vsoUsername = null, string gitLabUserId = null, bool subscribeCompanyUpdates = false, bool subscribeTechnicalUpdates = false, string clientIP = null, string recaptchaResponse = null, User existingUser = null, DateTime? oauthUserCreated = default(DateTime?), bool serverTrialRegistration = false, bool subscribeServerUpdates = false)
        {
            // Logged with account ID 0 because no account exists yet; the entry is written even
            // for attempts that the checks below reject.
            eventLog.Info(EventLogSource.System, 0, $"Account registration: email={email}, gitHubUsername={gitHubUsername}, bitBucketUsername={bitBucketUsername}, vsoUsername={vsoUsername}, clientIP={clientIP}");

            var registrationSettings = systemSettings.GetRegistrationSettings();
            bool onPremise = systemSettings.GetSystemSettingsModel().OnPremise;
            
            // Self-registration is refused outright in the on-premise edition; there, accounts are
            // entered only through JoinAccount.
            if (onPremise)
            {
                throw new InvalidOperationException("Registration without an invitation in on-premise edition is not allowed.");
            }

            bool oauthRegistration = false;
            // OAuth sign-ups skip reCAPTCHA; password sign-ups must pass VerifyRecaptchaResponse
            // before anything else is checked.
            if (password == null)
            {
                // OAuth registration, no password present
                oauthRegistration = true;
            }
            else if (!onPremise)
            {
                // Forms Authentication
                // Check recaptcha response
                await recaptchaService.VerifyRecaptchaResponse(recaptchaResponse, clientIP);
            }

            // Disposable and blacklisted checks apply only to new users; both throw a generic
            // message so the caller is not told which rule matched, while the trace keeps the
            // details.
            if (existingUser == null && registrationSettings.BlockDisposableEmails && antiAbuseService.IsDisposableEmail(email))
            {
                System.Diagnostics.Trace.TraceInformation("Blocked registration with disposable email: email={0}, gitHubUsername={1}, bitBucketUsername={2}, vsoUsername={3}, clientIP={4}", 
                    email, gitHubUsername, bitBucketUsername, vsoUsername, clientIP);
                throw new Exception("There was an error while creating new LandeDex account. Please contact LandeDex support.");
            }

            if (existingUser == null && antiAbuseService.IsBlacklistedIP(clientIP))
            {
                System.Diagnostics.Trace.TraceInformation("Blocked registration with blacklisted IP: email={0}, gitHubUsername={1}, bitBucketUsername={2}, vsoUsername={3}, clientIP={4}",
                    email, gitHubUsername, bitBucketUsername, vsoUsername, clientIP);
                throw new Exception("There was an error while creating new LandeDex account. Please contact LandeDex support.");
            }

            // A new user needs an unused email; an existing user skips this because the email is
            // already theirs.
            if (existingUser == null)
            {
                var existingUserByEmail = userRepository.Get(u => u.Email == email);
                if (existingUserByEmail != null)
                {
                    throw new BusinessLogicException("LandeDex user with specified email already exists.");
                }
            }

            // With no name given, one is derived from the full name.
            if (accountName == null)
            {
                accountName = GenerateAccountName(fullName);
            }

            // Passing 0 as the account ID compares against every account whose ID is not 0. A
            // clash gets a suffix from GenerateRandomNumeric(5) appended, for example "BuildBot2"
            // followed by those characters.
            if (IsAccountNameTaken(accountName, 0))
            {
                accountName = accountName + StringExtensions.GenerateRandomNumeric(5);
            }

            var account = new Account();
            account.IsAdmin = false;
            account.Name = accountName;
            account.Created = DateTime.UtcNow;
            account.RegistrationIPAddress = clientIP;

            // With activation enabled, password sign-ups start unverified and OAuth sign-ups start
            // verified. Server trials, and any sign-up while activation is off, leave the flag at
            // its default.
            if (registrationSettings.EnableAccountActivation && !serverTrialRegistration)
            {
                account.Unverified = !oauthRegistration;
            }

            // The age tests apply only to new users with a free-email address, and only the first
            // provider branch whose settings match runs. The spam-domain test runs only when the
            // email is not free.
            string blockedReason = null;
            if (existingUser == null && antiAbuseService.IsFreeEmail(email))
            {
                // Each branch needs an OAuth sign-up, that provider's username or ID, a known
                // creation time and a positive minimum age; a null or zero minimum turns the test
                // off for that provider.
                if (oauthRegistration && 
                    !string.IsNullOrEmpty(gitHubUsername) && 
                    oauthUserCreated != null && 
                    registrationSettings.MinAgeFreeGitHubAccountsHours != null &&
                    registrationSettings.MinAgeFreeGitHubAccountsHours > 0)
                {
                    // The subtraction gives a nullable TimeSpan because oauthUserCreated is
                    // nullable; the cast cannot fail since null was ruled out above. Example: an
                    // account made 6 hours ago with a 48-hour minimum gives 6 < 48, so it is
                    // blocked.
                    if (((TimeSpan)(DateTime.UtcNow - oauthUserCreated)).TotalHours < registrationSettings.MinAgeFreeGitHubAccountsHours)
                    {
                        blockedReason = string.Format("GitHub account age is less than {0} hours.", registrationSettings.MinAgeFreeGitHubAccountsHours);
                    }
                }
                else if (oauthRegistration && 
                    !string.IsNullOrEmpty(bitBucketUsername) && 
                    oauthUserCreated != null && 
                    registrationSettings.MinAgeFreeBitbucketAccountsHours != null &&  
                    registrationSettings.MinAgeFreeBitbucketAccountsHours > 0)
                {
                    if (((TimeSpan)(DateTime.UtcNow - oauthUserCreated)).TotalHours < registrationSettings.MinAgeFreeBitbucketAccountsHours)
                    {
                        blockedReason = string.Format("Bitbucket account age is less than {0} hours.", registrationSettings.MinAgeFreeBitbucketAccountsHours);
                    }
                }
                else if (oauthRegistration &&
                    !string.IsNullOrEmpty(gitLabUserId) &&
                    oauthUserCreated != null &&
                    registrationSettings.MinAgeFreeGitLabAccountsHours != null &&
                    registrationSettings.MinAgeFreeGitLabAccountsHours > 0 &&
                    ((TimeSpan)(DateTime.UtcNow - oauthUserCreated)).TotalHours < registrationSettings.MinAgeFreeGitLabAccountsHours)
                {
                    // Here the age test sits inside the branch condition, so a young GitLab
                    // account reaches this line while an older one falls through with no reason
                    // set.
                    blockedReason = string.Format("GitLab account age is less than {0} hours.", registrationSettings.MinAgeFreeGitLabAccountsHours);
                }
            }
            else if (existingUser == null && registrationSettings.BlockSpamEmails && antiAbuseService.IsSpamEmail(email))
            {
                // Spam-listed domains are flagged only when the spam setting is on.
                blockedReason = "Email domain is in SPAM list";
            }

            // A blocked registration still creates the account; it is flagged and noted instead of
            // refused, unlike JoinAccount, which throws.
            if (blockedReason != null)
            {
                account.Blocked = true;
                account.Notes = "Account blocked: " + blockedReason;
            }

            // Any plan other than free, trial or server_trial (in any letter case), or a blank
            // one, becomes "free".
            account.PlanId = planId;
            if (string.IsNullOrWhiteSpace(account.PlanId) ||
                (!account.PlanId.Equals("free", StringComparison.OrdinalIgnoreCase) && 
                !account.PlanId.Equals("trial", StringComparison.OrdinalIgnoreCase) && 
                !account.PlanId.Equals("server_trial", StringComparison.OrdinalIgnoreCase)))
            {
                account.PlanId = "free";
            }                                  
        
            // Exactly "free" is active with no end date; any other value starts a trial ending 14
            // days from now.
            if (account.PlanId == "free")
            {
                account.PlanStatus = "active";
                account.PlanStart = DateTime.UtcNow;
                account.PlanEnd = null;
            }
            else
            {           
                account.PlanStatus = "trial";
                account.PlanStart = DateTime.UtcNow;
                account.PlanEnd = DateTime.UtcNow.AddDays(14);
            }

            // The account copies its build limits from the plan record at sign-up, so later edits
            // to the plan do not reach it through these fields.
            Plan plan = planRepository.Get(p => p.PlanId == account.PlanId);
            account.BuildCloudName = plan.BuildCloudName;
            account.DefaultBuildWorkerImageId = plan.DefaultBuildWorkerImageId;
            account.BuildCacheSize = plan.BuildCacheSize;
            account.ScheduledBuildsAllowed = plan.ScheduledBuildsAllowed;
            account.AccountQuotas = plan.AccountQuotas;
            account.BuildQuotas = plan.BuildQuotas;
            account.WorkerConfig = plan.WorkerConfig;
            account.ArtifactStorageSize = plan.ArtifactStorageSize;        
            account.BuildTimeoutMinutes = plan.BuildTimeoutMinutes;
            // Custom build environments are allowed only when the plan has private-cloud
            // concurrent jobs.
            account.AllowCustomBuildEnvironment = plan.PrivateCloudConcurrentJobs > 0;
            accountRepository.Add(account);

            // Both system roles are created for the account, and only the Administrator role is
            // given to the registering user.
            var adminRole = roleService.AddSystemRole(account, "Administrator");
            roleService.AddSystemRole(account, "User");

            User user;
            if (existingUser == null)
            {
                user = userService.CreateUser(fullName, email, password, gitHubUsername, bitBucketUsername, vsoUsername, gitLabUserId);
                // Only password sign-ups by new users get a verification token; the welcome email
                // below builds its activation link from that token.
                if (registrationSettings.EnableAccountActivation && !oauthRegistration && !serverTrialRegistration)
                {
                    await userService.GenerateEmailVerificationToken(user, false, null);
                }
            }
            else
            {
                user = existingUser;
            }

            // The registering user owns the new account. An existing user is marked as a
            // collaborator here, so GetUserPrimaryAccount keeps pointing at their earlier account.
            var membership = new AccountUser();
            membership.Account = account;
            membership.User = user;
            membership.Role = adminRole;
            membership.IsOwner = true;
            membership.IsCollaborator = existingUser != null;
            accountUserRepository.Add(membership);

            // The sign-in and activation links are built from the configured application URL.
            var signInLink = $"{systemSettings.GetGeneralSettings().ApplicationUrl}/login";
            
            // Welcome email and newsletter sign-ups are sent only for new users outside
            // server-trial registration.
            if (existingUser == null && !serverTrialRegistration)
            {
                string verifyLink = null;
                if (registrationSettings.EnableAccountActivation && !oauthRegistration)
                {
                    verifyLink = $"{systemSettings.GetGeneralSettings().ApplicationUrl}/activate-account/{user.EmailVerificationToken}";
                }
                
                // The password field is always null, so it never goes out by email. needPassword
                // is true for OAuth users and when activation is off; verificationRequired is its
                // counterpart for password sign-ups with activation on.
                await emailService.SendEmail(user.Email, user.FullName, "NewAccountRegistration", new
                {
                    signInLink,
                    username = email,
                    password = (string)null,
                    needPassword = oauthRegistration || !registrationSettings.EnableAccountActivation,
                    verificationRequired = !oauthRegistration && registrationSettings.EnableAccountActivation,
                    activationLink = verifyLink
                });

                // Mailing-list failures are traced and swallowed, so a newsletter error never
                // stops the registration.
                if (subscribeCompanyUpdates)
                {
                    var mailingListName = systemSettings.GetNewsletterSettings().CompanyNewsMailingList;
                    try
                    {
                        await emailService.AddMailingListMember(mailingListName, user.Email);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.TraceError("Error adding {0} to {1} mailing list: {2}", user.Email, mailingListName, ex.Message);
                    }
                }

                if (subscribeTechnicalUpdates)
                {
                    var mailingListName = systemSettings.GetNewsletterSettings().TechnicalUpdatesMailingList;
                    try
                    {
                        await emailService.AddMailingListMember(mailingListName, user.Email);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.TraceError("Error adding {0} to {1} mailing list: {2}", user.Email, mailingListName, ex.Message);
                    }
                }
            }

            // One commit after every entity is added; an exception thrown earlier leaves this Save
            // unreached.
            Save();

            return membership;
        }

        /// <summary>
        /// Adds a new or existing user to the account named by the invitation, with the
        /// invitation's role. Unlike RegisterAccount it is allowed on-premise, and there the
        /// anti-abuse checks are skipped. The invitation is used up on success.
        /// </summary>
        public async Task<AccountUser> JoinAccount(string invitationId, string fullName, string email, string password = null, string gitHubUsername = null, string bitBucketUsername = null, string vsoUsername = null, string gitLabUserId = null, bool subscribeCompanyUpdates = false, bool subscribeTechnicalUpdates = false, string clientIP = null, string recaptchaResponse = null, User existingUser = null, DateTime? oauthUserCreated = default(DateTime?))
        {
            eventLog.Info(EventLogSource.System, 0, $"Join account: invitationId={invitationId}, email={email}, gitHubUsername={gitHubUsername}, bitBucketUsername={bitBucketUsername}, vsoUsername={vsoUsername}, clientIP={clientIP}");
        
            // An empty ID is rejected before the lookup, so an empty key never reaches the
            // invitation query.
            if (string.IsNullOrEmpty(invitationId))
            {
                throw new ArgumentNullException("invitationId");
            }

            var invitation = userInvitationRepository.Get(ui => ui.UserInvitationId == invitationId);
            if (invitation == null)
            {
                throw new ResourceNotFoundException("Invalid user invitation.");
            }

            // Both settings are read here because reCAPTCHA, the abuse checks and owner assignment
            // below depend on them.
            bool onPremise = systemSettings.GetSystemSettingsModel().OnPremise;
            var registrationSettings = systemSettings.GetRegistrationSettings();           
                                                                                           
            // As in RegisterAccount, a null password means OAuth, and only password sign-ups
            // outside on-premise must pass reCAPTCHA.
            bool oauthRegistration = false;
            if (password == null)
            {
                // OAuth registration, no password present
                oauthRegistration = true;
            }
            else if (!onPremise)
            {
                // Forms Authentication
                // Check recaptcha response
                await recaptchaService.VerifyRecaptchaResponse(recaptchaResponse, clientIP);
            }

            // Every abuse check here also needs a cloud install and a new user; on-premise joins
            // pass straight through to the duplicate-email check.
            if (!onPremise && existingUser == null && registrationSettings.BlockDisposableEmails && antiAbuseService.IsDisposableEmail(email))
            {
                System.Diagnostics.Trace.TraceInformation("Blocked registration with disposable email: email={0}, gitHubUsername={1}, bitBucketUsername={2}, vsoUsername={3}, clientIP={4}",
                    email, gitHubUsername, bitBucketUsername, vsoUsername, clientIP);
                throw new Exception("There was an error while creating new LandeDex account. Please contact LandeDex support.");
            }

            if (!onPremise && existingUser == null && antiAbuseService.IsBlacklistedIP(clientIP))
            {
                System.Diagnostics.Trace.TraceInformation("Blocked registration with blacklisted IP: email={0}, gitHubUsername={1}, bitBucketUsername={2}, vsoUsername={3}, clientIP={4}",
                    email, gitHubUsername, bitBucketUsername, vsoUsername, clientIP);
                throw new Exception("There was an error while creating new LandeDex account. Please contact LandeDex support.");
            }

            if (existingUser == null)
            {
                var existingUserByEmail = userRepository.Get(u => u.Email == email);
                if (existingUserByEmail != null)
                {
                    throw new BusinessLogicException("LandeDex user with specified email already exists.");
                }
            }

            string blockedReason = null;
            // Same account-age and spam logic as RegisterAccount, with an extra on-premise guard.
            if (!onPremise && existingUser == null && antiAbuseService.IsFreeEmail(email))
            {
                if (oauthRegistration && 
                    !string.IsNullOrEmpty(gitHubUsername) && 
                    oauthUserCreated != null && 
                    registrationSettings.MinAgeFreeGitHubAccountsHours != null &&
                    registrationSettings.MinAgeFreeGitHubAccountsHours > 0)
                {
                    if (((TimeSpan)(DateTime.UtcNow - oauthUserCreated)).TotalHours < registrationSettings.MinAgeFreeGitHubAccountsHours)
                    {
                        blockedReason = string.Format("GitHub account age is less than {0} hours.", registrationSettings.MinAgeFreeGitHubAccountsHours);
                    }
                }
                else if (oauthRegistration &&
                    !string.IsNullOrEmpty(bitBucketUsername) &&
                    oauthUserCreated != null &&
                    registrationSettings.MinAgeFreeBitbucketAccountsHours != null &&
                    registrationSettings.MinAgeFreeBitbucketAccountsHours > 0)
                {
                    if (((TimeSpan)(DateTime.UtcNow - oauthUserCreated)).TotalHours < registrationSettings.MinAgeFreeBitbucketAccountsHours)
                    {
                        blockedReason = string.Format("Bitbucket account age is less than {0} hours.", registrationSettings.MinAgeFreeBitbucketAccountsHours);
                    }
                }
                else if (oauthRegistration &&
                    !string.IsNullOrEmpty(gitLabUserId) &&
                    oauthUserCreated != null &&
                    registrationSettings.MinAgeFreeGitLabAccountsHours != null &&
                    registrationSettings.MinAgeFreeGitLabAccountsHours > 0 &&
                    ((TimeSpan)(DateTime.UtcNow - oauthUserCreated)).TotalHours < registrationSettings.MinAgeFreeGitLabAccountsHours)
                {
                    blockedReason = string.Format("GitLab account age is less than {0} hours.", registrationSettings.MinAgeFreeGitLabAccountsHours);
                }
            }
            else if (!onPremise && existingUser == null && registrationSettings.BlockSpamEmails && antiAbuseService.IsSpamEmail(email))
            {
                blockedReason = "Email domain is in SPAM list";
            }

            // A failed screening refuses the join; nothing has been added yet, so there is nothing
            // to undo before the throw.
            if (blockedReason != null)
            {
                eventLog.Error(EventLogSource.Account, invitation.AccountId, "There was an error joining user " + email + " to the account.");
                throw new InvalidOperationException("There was an error while trying to add user to the existing account.");
            }

            User user;
            if (existingUser == null)
            {
                user = userService.CreateUser(fullName, email, password, gitHubUsername, bitBucketUsername, vsoUsername, gitLabUserId);
            }
            else
            {
                user = existingUser;
            }

            // On-premise, the first person to join an account with no members becomes its owner.
            // The count is taken before this membership is added.
            bool ownerMembership = onPremise && invitation.Account.Users.Count == 0;
            var membership = new AccountUser();
            membership.Account = invitation.Account;
            membership.User = user;
            membership.Role = invitation.Role;
            membership.IsOwner = ownerMembership;
            // An existing user joining through an invitation is a collaborator, so their primary
            // account does not change.
            membership.IsCollaborator = existingUser != null;
            accountUserRepository.Add(membership);

            // Newsletter sign-ups are for new users only, and failures are traced without stopping
            // the join.
            if (existingUser == null)
            {
                if (subscribeCompanyUpdates)
                {
                    var mailingListName = systemSettings.GetNewsletterSettings().CompanyNewsMailingList;
                    try
                    {
                        await emailService.AddMailingListMember(mailingListName, user.Email);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.TraceError("Error adding {0} to {1} mailing list: {2}", user.Email, mailingListName, ex.Message);
                    }
                }

                if (subscribeTechnicalUpdates)
                {
                    var mailingListName = systemSettings.GetNewsletterSettings().TechnicalUpdatesMailingList;
                    try
                    {
                        await emailService.AddMailingListMember(mailingListName, user.Email);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.TraceError("Error adding {0} to {1} mailing list: {2}", user.Email, mailingListName, ex.Message);
                    }
                }
            }

            // A delta of -1 is applied to the account's invitation counter, since this invitation
            // is now used.
            await antiAbuseService.IncrementAccountUserInvitations(invitation.AccountId, -1);

            // Deleting the invitation stops it from being redeemed again; the deletion is
            // committed with the membership in the Save below.
            userInvitationRepository.Delete(invitation);

            Save();

            return membership;
        }

        /// <summary>
        /// Gives a webhook URL only for accounts with GitHub teams, and null otherwise.
        /// </summary>
        public string GetWebhookUrl(Account account)
        {
            if (account.GitHubTeams.Count > 0)
            {
                // The ID is created lazily and committed at once through UpdateAccount, so later
                // calls return the same URL and GetAccountByWebhookId can find the account.
                if (string.IsNullOrEmpty(account.WebhookId))
                {
                    account.WebhookId = StringExtensions.GenerateId();
                    UpdateAccount(account);
                }

                // A trailing slash on the application URL is trimmed so the joined path has no
                // double slash.
                return string.Concat(systemSettings.GetGeneralSettings().ApplicationUrl.TrimEnd('/'), "/api/github-org/webhook?id=", account.WebhookId);
            }

            return null;
        }

        /// <summary>
        /// Fills the caller's object instead of returning a new one. Concurrent jobs come from the
        /// plan, not the account.
        /// </summary>
        public void GetSystemAccountBuildSettings(Account account, BuildEnvironmentSystemSettings buildSettings)
        {
            buildSettings.BuildCloudName = account.BuildCloudName;
            buildSettings.ConcurrentBuildJobs = account.Plan.ConcurrentJobs;
            buildSettings.BuildTimeoutMinutes = account.BuildTimeoutMinutes;
            // Accounts with no deployment timeout report 20 minutes.
            buildSettings.DeploymentTimeoutMinutes = account.DeploymentTimeoutMinutes ?? 20;
            buildSettings.BuildCacheSize = account.BuildCacheSize;
        }

        /// <summary>
        /// Counterpart of GetSystemAccountBuildSettings. It commits directly without stamping
        /// Updated.
        /// </summary>
        public void UpdateSystemAccountBuildSettings(Account account, BuildEnvironmentSystemSettings buildSettings)
        {
            account.BuildCloudName = buildSettings.BuildCloudName;

            // The job count is written to both plan fields at once. PrivateCloudConcurrentJobs is
            // the field RegisterAccount uses to decide AllowCustomBuildEnvironment.
            account.Plan.ConcurrentJobs = account.Plan.PrivateCloudConcurrentJobs = buildSettings.ConcurrentBuildJobs;
            account.BuildTimeoutMinutes = buildSettings.BuildTimeoutMinutes;           
            account.DeploymentTimeoutMinutes = buildSettings.DeploymentTimeoutMinutes;
            account.BuildCacheSize = buildSettings.BuildCacheSize;

            Save();
        }

        /// <summary>
        /// Returns a plain model copy of the policy, or null when the account has none.
        /// </summary>
        public AccountRetentionPolicyModel GetAccountRetentionPolicy(Account account)
        {
            var retentionPolicy = account.AccountRetentionPolicy;
            if (retentionPolicy == null) return null;

            return new AccountRetentionPolicyModel
            {
                DeleteBuildsOlderThanDays = retentionPolicy.DeleteBuildsOlderThanDays,
                ExceptBranchBuilds = retentionPolicy.ExceptBranchBuilds,
                ExceptBuildsWithMessage = retentionPolicy.ExceptBuildsWithMessage,
                ExceptBuildsWithNugetPackages = retentionPolicy.ExceptBuildsWithNugetPackages,
                ExceptDeployedBuilds = retentionPolicy.ExceptDeployedBuilds,
                ExceptTagBuilds = retentionPolicy.ExceptTagBuilds,
                DeleteNuGetPackagesOlderThanDays = retentionPolicy.DeleteNuGetPackagesOlderThanDays,
                ExceptNuGetPackageIds = retentionPolicy.ExceptNuGetPackageIds
            };
        }

        /// <summary>
        /// Creates the policy if the account has none, otherwise overwrites every field. A null
        /// request changes nothing and saves nothing.
        /// </summary>
        public void UpdateAccountRetentionPolicy(Account account, UpdateAccountRetentionPolicyRequest request)
        {
            var retentionPolicy = account.AccountRetentionPolicy;
            // An existing policy is edited in place and gets Updated; a new one gets Created in
            // the branch below.
            if (request != null && retentionPolicy != null)
            {
                retentionPolicy.DeleteBuildsOlderThanDays = request.DeleteBuildsOlderThanDays;
                retentionPolicy.ExceptBuildsWithNugetPackages = request.ExceptBuildsWithNugetPackages;
                retentionPolicy.ExceptDeployedBuilds = request.ExceptDeployedBuilds;
                retentionPolicy.ExceptBranchBuilds = request.ExceptBranchBuilds;
                retentionPolicy.ExceptTagBuilds = request.ExceptTagBuilds;
                retentionPolicy.ExceptBuildsWithMessage = request.ExceptBuildsWithMessage;
                retentionPolicy.DeleteNuGetPackagesOlderThanDays = request.DeleteNuGetPackagesOlderThanDays;
                retentionPolicy.ExceptNuGetPackageIds = request.ExceptNuGetPackageIds;
                retentionPolicy.Updated = DateTime.UtcNow;
                Save();
            }
            else if (request != null)
            {
                // The policy is linked through its Account property, and Save commits it.
                accountRetentionPolicyRepository.Add(new AccountRetentionPolicy
                {
                    Account = account,                    
                    DeleteBuildsOlderThanDays = request.DeleteBuildsOlderThanDays,
                    ExceptBuildsWithNugetPackages = request.ExceptBuildsWithNugetPackages,
                    ExceptDeployedBuilds = request.ExceptDeployedBuilds,
                    ExceptBranchBuilds = request.ExceptBranchBuilds,
                    ExceptTagBuilds = request.ExceptTagBuilds,
                    ExceptBuildsWithMessage = request.ExceptBuildsWithMessage,
                    DeleteNuGetPackagesOlderThanDays = request.DeleteNuGetPackagesOlderThanDays,
                    ExceptNuGetPackageIds = request.ExceptNuGetPackageIds,
                    Created = DateTime.UtcNow
                });
                Save();
            }
        }

        /// <summary>
        /// Does nothing when there is no policy; otherwise deletes it and stamps the account's
        /// Updated before the commit.
        /// </summary>
        public void DeleteAccountRetentionPolicy(Account account)
        {
            var retentionPolicy = account.AccountRetentionPolicy;
            if (retentionPolicy != null)
            {
                accountRetentionPolicyRepository.Delete(retentionPolicy);
                account.Updated = DateTime.UtcNow;
                Save();
            }
        }

        /// <summary>
        /// Disabled login methods are stored as one semicolon-separated list of enum names.
        /// Anything not in the list counts as enabled.
        /// </summary>
        public AccountSecuritySettingsModel GetAccountSecuritySettings(Account account)
        {
            var model = new AccountSecuritySettingsModel();

            model.RequireTwoFactorAuth = account.RequireTwoFactorAuth;

            // A null list splits into nothing, so every method reports enabled. For example,
            // "GitHubOAuth;Apiv1" turns off only the GitHub and API v1 logins.
            var disabledMethods = account.DisabledLoginMethods != null ? account.DisabledLoginMethods.Split(';') : new string[0];
            model.EnableGitHubLogins = !disabledMethods.Contains(FormsLoginMethod.GitHubOAuth.ToString());
            model.EnableBitbucketLogins = !disabledMethods.Contains(FormsLoginMethod.BitbucketOAuth.ToString());
            model.EnableVstsLogins = !disabledMethods.Contains(FormsLoginMethod.VstsOAuth.ToString());
            model.EnableGitLabLogins = !disabledMethods.Contains(FormsLoginMethod.GitLabOAuth.ToString());
            model.EnableCredentialsLogins = !disabledMethods.Contains(FormsLoginMethod.Credentials.ToString());
            model.EnableApiv1Logins = !disabledMethods.Contains(FormsLoginMethod.Apiv1.ToString());
            model.EnableApiv2Logins = !disabledMethods.Contains(FormsLoginMethod.Apiv2.ToString());

            return model;
        }

        /// <summary>
        /// Converts the model's flags back into the list that GetAccountSecuritySettings reads.
        /// </summary>
        public void UpdateAccountSecuritySettings(Account account, AccountSecuritySettingsModel model)
        {
            account.RequireTwoFactorAuth = model.RequireTwoFactorAuth;

            // Names come from FormsLoginMethod.ToString(), the same form
            // GetAccountSecuritySettings compares against.
            var disabledMethods = new List<string>();
            if (!model.EnableGitHubLogins) disabledMethods.Add(FormsLoginMethod.GitHubOAuth.ToString());
            if (!model.EnableBitbucketLogins) disabledMethods.Add(FormsLoginMethod.BitbucketOAuth.ToString());
            if (!model.EnableVstsLogins) disabledMethods.Add(FormsLoginMethod.VstsOAuth.ToString());
            if (!model.EnableGitLabLogins) disabledMethods.Add(FormsLoginMethod.GitLabOAuth.ToString());
            if (!model.EnableCredentialsLogins) disabledMethods.Add(FormsLoginMethod.Credentials.ToString());
            if (!model.EnableApiv1Logins) disabledMethods.Add(FormsLoginMethod.Apiv1.ToString());
            if (!model.EnableApiv2Logins) disabledMethods.Add(FormsLoginMethod.Apiv2.ToString());            
            // Disabling all seven login methods is refused.
            if (disabledMethods.Count == Enum.GetValues(typeof(FormsLoginMethod)).Cast<FormsLoginMethod>().Distinct().Count())
            {
                throw new InvalidOperationException("At least one authentication method must be enabled to access this account.");
            }
            // When nothing is disabled, null is stored instead of an empty string; both read back
            // as all methods enabled.
            account.DisabledLoginMethods = disabledMethods.Count > 0 ? string.Join(";", disabledMethods) : null;

            Save();
        }

        /// <summary>
        /// Excluding accountId lets an account keep its own name; RegisterAccount passes 0.
        /// </summary>
        private bool IsAccountNameTaken(string accountName, int accountId)
        {
            // An exact, case-as-stored comparison of names.
            return accountRepository.Get(a => a.Name == accountName && a.AccountId != accountId) != null;
        }

        /// <summary>
        /// Keeps only ASCII letters and digits, so "Build Bot 2!" becomes "BuildBot2".
        /// </summary>
        private string GenerateAccountName(string userFullName)
        {
            var name = Regex.Replace(userFullName, "[^a-zA-Z0-9]", "");
            if (string.IsNullOrWhiteSpace(name))
            {
                // A name with no ASCII letters or digits falls back to GenerateRandomString(10).
                name = StringExtensions.GenerateRandomString(10);
            }
            return name;
        }

        /// <summary>
        /// The one commit point for the whole service; every write above ends here.
        /// </summary>
        private void Save()
        {
            unitOfWork.Commit();
        }
    }
}
