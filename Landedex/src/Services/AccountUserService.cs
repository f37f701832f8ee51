/*
 * Manages account memberships: invitations, directly created users, collaborators who already have
 * a user record, and per-membership API tokens. Methods change entities through the repositories
 * and persist them through Save, which commits the shared unit of work, so pending changes made
 * through other repositories on that unit are committed too. Adding users, invitations and
 * collaborators first refuses unverified or blocked accounts, then sends a templated email built
 * from the general settings' application URL. API tokens are stored encrypted on the membership
 * and returned in plain form only by GetApiToken and GenerateApiToken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Landedex.Models;
using Landedex.Entities;
using Landedex.Repositories;
using Landedex.Utilities;
using Microsoft.EntityFrameworkCore;

namespace Landedex.Services
{
    public class AccountUserService : IAccountUserService
    {
        private IAccountQuotasService accountQuotasService;
        private ISystemSettingsService systemSettings;
        private IEncryptionService encryptionService;
        private IEmailService emailService;
        private IUserRepository userRepository;
        private IUserInvitationRepository userInvitationRepository;
        private IAccountUserRepository accountUserRepository;
        private IAccountService accountService;
        private IRoleService roleService;
        private IUserService userService;
        private IUnitOfWork unitOfWork;
        private IEventLogService eventLog;
        private IAntiAbuseService antiAbuseService;

        public AccountUserService(IAccountQuotasService accountQuotasService, ISystemSettingsService systemSettings, IEncryptionService encryptionService, IEmailService emailService, IUserRepository userRepository, IUserInvitationRepository userInvitationRepository, IAccountUserRepository accountUserRepository, IAccountService accountService, IRoleService roleService, IUserService userService, IUnitOfWork unitOfWork, IEventLogService eventLog, IAntiAbuseService antiAbuseService)
        {
            this.accountQuotasService = accountQuotasService;
            this.systemSettings = systemSettings;
            this.encryptionService = encryptionService;
            this.emailService = emailService;
            this.userRepository = userRepository;
            this.userInvitationRepository = userInvitationRepository;
            this.accountUserRepository = accountUserRepository;
            this.accountService = accountService;
            this.roleService = roleService;
            this.userService = userService;
            this.unitOfWork = unitOfWork;
            this.eventLog = eventLog;
            this.antiAbuseService = antiAbuseService;
        }

        /// <summary>
        /// Reads invitation.Role and invitation.Account, so both navigations must be available on
        /// the entity; GetUserInvitations includes them explicitly for this reason.
        /// </summary>
        private UserInvitationModel ToModel(UserInvitation invitation)
        {
            return new UserInvitationModel
            {
                UserInvitationId = invitation.UserInvitationId,
                Email = invitation.Email,
                RoleId = invitation.RoleId,
                RoleName = invitation.Role.Name,
                AccountId = invitation.AccountId,
                AccountName = invitation.Account.Name,
                Created = invitation.Created
            };
        }

        public UserInvitationModel GetUserInvitation(string userInvitationId)
        {
            var invitation = userInvitationRepository.Get(ui => ui.UserInvitationId == userInvitationId);
            // A missing id surfaces as ResourceNotFoundException rather than as a null return.
            if (invitation == null)
            {
                throw new ResourceNotFoundException("User invitation not found");
            }
            return ToModel(invitation);
        }

        public IList<UserInvitationModel> GetUserInvitations(Account account)
        {
            // The first ToList runs the query with Role and Account included, so ToModel then maps
            // already loaded entities in memory.
            return userInvitationRepository
                .GetMany(ui => ui.AccountId == account.AccountId)
                .Include(ui => ui.Role)
                .Include(ui => ui.Account)
                .ToList()
                .Select(ui => ToModel(ui))
                .ToList();
        }

        public UserInvitationModel DeleteUserInvitation(Account account, string userInvitationId)
        {
            var invitation = userInvitationRepository.Get(ui => ui.UserInvitationId == userInvitationId);
            // An invitation belonging to another account is reported exactly like a missing one,
            // so callers cannot tell whether the id exists elsewhere.
            if (invitation == null || invitation.AccountId != account.AccountId)
            {
                throw new ResourceNotFoundException("Invitation not found or access denied");
            }
            // The model is built before Delete so the returned copy still carries the removed
            // invitation's data.
            var model = ToModel(invitation);
            userInvitationRepository.Delete(invitation);
            Save();
            return model;
        }

        /// <summary>
        /// Creates a new user and its membership in the account, then emails the credentials. The
        /// membership is committed only after the email send completes; if SendEmail throws, Save
        /// is not reached.
        /// </summary>
        public async Task<AccountUser> AddUser(Account account, string name, string email, string password, bool generatePassword, Role role)
        {
            // Unverified is checked before Blocked, so an account that is both gets the activation
            // message.
            if (account.Unverified)
                throw new AccountUnverifiedException("Activate LandeDex account to add new user.");

            if (account.Blocked)
                throw new AccountBlockedException();

            // Generate random password
            if (generatePassword)
                password = StringExtensions.GenerateRandomPassword(12);

            // Create user
            var user = userService.CreateUser(name, email, password);

            // Create membership
            var membership = new AccountUser();
            membership.Account = account;
            membership.User = user;
            membership.Role = role;
            accountUserRepository.Add(membership);

            // The login URL is the configured application URL plus /login. The email carries the
            // password actually set on the user, which is the generated 12-character one when
            // generatePassword is true.
            var applicationUrl = systemSettings.GetGeneralSettings().ApplicationUrl;

            // Send invitation email containing credentials
            var bodyValues = new
            {
                AccountName = account.Name,
                RoleName = role.Name,
                LoginUrl = $"{applicationUrl}/login",
                Email = email,
                Password = password
            };

            // The NewAccountUser template is addressed to the created user's stored email and full
            // name.
            await emailService.SendEmail(user.Email, user.FullName, "NewAccountUser", bodyValues);

            Save();

            return membership;
        }

        public async Task InviteUser(Account account, User inviter, string email, Role role)
        {
            if (account.Unverified)
                throw new AccountUnverifiedException("Activate LandeDex account to invite new user.");

            if (account.Blocked)
                throw new AccountBlockedException();

            // Only one pending invitation may exist per account and email; a repeat throws, and
            // the existing invitation must be deleted before a new one can be sent.
            var invitation = userInvitationRepository.Get(ui => ui.AccountId == account.AccountId && ui.Email == email);
            if (invitation != null)
            {
                throw new ResourceAlreadyExistsException("User invitation has already been sent to " + email + ". Re-create the invitation to re-send it.");
            }

            // Create invitation
            invitation = new UserInvitation
            {
                UserInvitationId = StringExtensions.GenerateRandomString(20),
                Account = account,
                Email = email,
                Role = role,
                Created = DateTime.UtcNow
            };
            // The invitation is committed before the email is sent, so after a failed send the
            // stored invitation makes a retry hit the duplicate check above.
            userInvitationRepository.Add(invitation);
            Save();

            // Send invitation
            var user = userService.GetUserByEmail(email);
            // An email that already belongs to a user gets a link to the login page, any other to
            // signup; both carry the invitation id as a query parameter, giving
            // {applicationUrl}/login?invitation={id} or {applicationUrl}/signup?invitation={id}.
            string action = user != null ? "login" : "signup";
            var applicationUrl = systemSettings.GetGeneralSettings().ApplicationUrl;
            var invitationUrl = $"{applicationUrl}/{action}?invitation={invitation.UserInvitationId}";

            var values = new
            {
                InviterFullName = inviter.FullName,
                InviterEmail = inviter.Email,
                AccountName = account.Name,
                RoleName = role.Name,
                InvitationUrl = invitationUrl
            };

            // The recipient name is null because the invitee may have no user record yet.
            await emailService.SendEmail(email, null, "InviteAccountUser", values);
        }

        public AccountUser UpdateUser(AccountUser membership, string name, string email, string newPassword, Role role)
        {
            // The owner's membership can never be edited here, whatever the caller's permissions.
            if(membership.IsOwner)
                throw new BusinessLogicException("You do not have permissions to update account owner.");

            // Check if new email is already taken
            if (userRepository.Get(u => u.Email == email && u.UserId != membership.UserId) != null)
                throw new BusinessLogicException("A user with specified email address already exists.");

            // The email uniqueness check above excludes the membership's own user, so keeping the
            // current email passes. Name, email and role are then changed directly on the
            // entities.
            var user = membership.User;
            user.FullName = name;
            user.Email = email;

            // A null or empty newPassword keeps the existing password.
            if (!String.IsNullOrEmpty(newPassword))
            {
                userService.SetUserPassword(user, newPassword);
            }

            membership.Role = role;

            // This overload does not call Save itself, unlike the one-argument overload below.
            accountUserRepository.Update(membership);

            userService.UpdateUser(user);
            return membership;
        }

        /// <summary>
        /// Persists changes the caller has already made to the membership and commits at once.
        /// </summary>
        public AccountUser UpdateUser(AccountUser membership)
        {
            accountUserRepository.Update(membership);
            Save();
            return membership;
        }

        public void DeleteUser(AccountUser membership)
        {
            // Apart from the owner, the User entity itself is deleted rather than only the
            // AccountUser link, unlike DeleteCollaborator.
            if(membership.IsOwner)
                throw new BusinessLogicException("Account owner cannot be deleted.");

            userRepository.Delete(membership.User);
            Save();
        }

        public async Task<AccountUser> AddCollaborator(User manager, Account account, string email, Role role)
        {
            if (account.Unverified)
                throw new AccountUnverifiedException("Activate LandeDex account to add new account collaborator.");

            if (account.Blocked)
                throw new AccountBlockedException();

            // A collaborator must already have a user record; no user is created here, unlike
            // AddUser.
            var user = userService.GetUserByEmail(email);
            if (user == null)
                throw new InvalidOperationException("User with specified email address does not exist.");

            // The duplicate check runs over the account.Users collection on the passed account
            // object, not a fresh repository query.
            var membership = account.Users.FirstOrDefault(u => u.UserId == user.UserId);
            if (membership != null)
                throw new InvalidOperationException("Specified user has already been added to the current account.");

            // Create membership
            membership = new AccountUser();
            membership.Account = account;
            membership.User = user;
            membership.Role = role;
            // IsCollaborator distinguishes these memberships from the ones AddUser creates.
            membership.IsCollaborator = true;
            accountUserRepository.Add(membership);

            var applicationUrl = systemSettings.GetGeneralSettings().ApplicationUrl;

            // Send email notification
            var values = new
            {
                AccountName = account.Name,
                RoleName = role.Name,
                LoginUrl = $"{applicationUrl}/login",
                Email = email,
                OwnerName = manager.FullName,
                OwnerEmail = manager.Email
            };

            // The manager appears as OwnerName and OwnerEmail in the email; no password is
            // included.
            await emailService.SendEmail(user.Email, user.FullName, "NewAccountCollaborator", values);

            // As in AddUser, the membership is committed only once the email has been sent.
            Save();

            return membership;
        }

        public AccountUser UpdateCollaborator(AccountUser collaborator, Role role)
        {
            collaborator.Role = role;
            accountUserRepository.Update(collaborator);
            Save();
            return collaborator;
        }

        public void DeleteCollaborator(AccountUser collaborator)
        {
            // Removes only the membership row; the collaborator's user record stays.
            accountUserRepository.Delete(collaborator);
            Save();
        }

        public AccountUser GetMembershipByApiToken(string token)
        {
            // The lookup compares ciphertexts, so it relies on Encrypt producing the same output
            // for the same token each time; null means no membership holds this token.
            string encryptedToken = encryptionService.Encrypt(token);
            return accountUserRepository.Get(m => m.ApiToken == encryptedToken);
        }

        public ApiTokenModel GetApiToken(AccountUser membership)
        {
            if (membership == null) throw new ArgumentNullException("membership");
            // A membership with no token gets one on first read, which also writes an event log
            // entry and commits.
            if (String.IsNullOrEmpty(membership.ApiToken))
            {
                return GenerateApiToken(membership);
            }

            // Assumes ApiTokenGenerated is set whenever ApiToken is, since reading Value on an
            // empty nullable throws InvalidOperationException.
            return new ApiTokenModel
            {
                Token = encryptionService.Decrypt(membership.ApiToken),
                Generated = membership.ApiTokenGenerated.Value
            };
        }

        /// <summary>
        /// Replaces any existing token, so the previous token stops matching in
        /// GetMembershipByApiToken once this commits.
        /// </summary>
        public ApiTokenModel GenerateApiToken(AccountUser membership)
        {
            if (membership == null) throw new ArgumentNullException("membership");

            // The entry is attributed to the user and also linked to the account through
            // AddSource.
            eventLog.Info(EventLogSource.User, membership.UserId, "User <user-details id=\"" + membership.UserId + "\"></user-details> generated new API token for account \"" + membership.Account.Name + "\" (" + membership.AccountId + ")", 
                null,
                new[]
                {
                    new AddSource
                    {
                        Source = EventLogSource.Account,
                        SourceId = membership.AccountId
                    }
                });

            // Only the encrypted form is stored; the plain token is returned below and can later
            // be recovered by GetApiToken through decryption.
            string token = encryptionService.GenerateApiToken(20);

            membership.ApiToken = encryptionService.Encrypt(token);
            membership.ApiTokenGenerated = DateTime.UtcNow;
            
            Save();

            return new ApiTokenModel
                {
                    Token = token,
                    Generated = membership.ApiTokenGenerated.Value
                };
        }

        /// <summary>
        /// Commits the shared unit of work, persisting every pending change on it, including those
        /// made through other repositories.
        /// </summary>
        private void Save()
        {
            unitOfWork.Commit();
        }
    }
}
