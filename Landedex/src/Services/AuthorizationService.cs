/*
 * Resolves who is calling and which account they act in, filling the shared security context with
 * user, login method, membership, account and permissions. Identity strings and API tokens
 * establish the user; the account methods then need a user already set and resolve a membership
 * through SetMembership, which enforces the two-factor and disabled-login-method rules.
 */
using System;
using System.Linq;
using Landedex.Models;
using Landedex.Entities;

namespace Landedex.Services
{
    public class AuthorizationService : IAuthorizationService
    {
        private IEncryptionService encryptionService;
        private IUserService userService;
        private IRoleService roleService;
        private IAccountUserService membershipService;
        private ISecurityContext securityContext;

        public AuthorizationService(IEncryptionService encryptionService,
            IAccountUserService membershipService, IUserService userService, IRoleService roleService, 
            ISecurityContext securityContext)
        {
            this.encryptionService = encryptionService;
            this.membershipService = membershipService;
            this.userService = userService;
            this.roleService = roleService;
            this.securityContext = securityContext;
        }

        /// <summary>
        /// Accepts three forms: "12|34" selects account 12 for user 34 with standard login;
        /// "34;Token" sets user 34 with the named login method, parsed case-insensitively; "34"
        /// alone means user 34 with standard login. Non-numeric ids make int.Parse throw
        /// FormatException.
        /// </summary>
        public bool AuthorizeIdentity(string identityName)
        {
            if (identityName.Contains("|"))
            {
                // Contains: AccountId|UserId
                string[] data = identityName.Split('|');
                int accountId = int.Parse(data[0]);
                int userId = int.Parse(data[1]);

                var membership = userService.GetMembership(accountId, userId);
                if (membership != null)
                {
                    // User and LoginMethod are set before SetMembership because its two-factor
                    // check reads both.
                    securityContext.User = membership.User;
                    securityContext.LoginMethod = FormsLoginMethod.Standard;
                    SetMembership(membership);
                    return true;
                }
            }
            else
            {
                // Contains: UserId;LoginMethod
                int userId = 0;
                if (identityName.Contains(";"))
                {
                    string[] data = identityName.Split(';');
                    userId = int.Parse(data[0]);
                    securityContext.LoginMethod = (FormsLoginMethod)Enum.Parse(typeof(FormsLoginMethod), data[1], true);
                }
                else
                {
                    userId = int.Parse(identityName);
                    securityContext.LoginMethod = FormsLoginMethod.Standard;
                }

                // An unknown user id gives false.
                if (userService.GetUser(userId) != null)
                {
                    securityContext.User = userService.GetUser(userId);
                    return true;
                }
            }
            return false;
        }

        public bool AuthorizeToken(string authToken)
        {
            // Tokens starting with "v2." belong to a user and give Token login with no account
            // selected; any other token is looked up as a membership token, which also selects the
            // account and uses the BuildWorkerApi login method.
            if (authToken.StartsWith("v2."))
            {
                var user = userService.GetUserByApiToken(authToken);
                if (user != null)
                {
                    securityContext.User = user;
                    securityContext.LoginMethod = FormsLoginMethod.Token;
                    return true;
                }
            }
            else
            {
                var membership = membershipService.GetMembershipByApiToken(authToken);
                if (membership != null)
                {
                    securityContext.User = membership.User;
                    securityContext.LoginMethod = FormsLoginMethod.BuildWorkerApi;
                    SetMembership(membership);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Like both AuthorizeAccount overloads, needs a user already set by AuthorizeIdentity or
        /// AuthorizeToken, otherwise throws UnauthorizedException.
        /// </summary>
        public void AuthorizeSystemAccount()
        {
            if (securityContext.User == null)
            {
                throw new UnauthorizedException("User must be logged in to access account resources.");
            }

            var membership = userService.GetSystemAccountMembership(securityContext.User.UserId);
            SetMembership(membership);
        }

        public void AuthorizeAccount(int accountId)
        {
            if (securityContext.User == null)
            {
                throw new UnauthorizedException("User must be logged in to access account resources.");
            }

            var membership = userService.GetMembership(accountId, securityContext.User.UserId);
            SetMembership(membership);
        }

        public void AuthorizeAccount(string accountName)
        {
            if (securityContext.User == null)
            {
                throw new UnauthorizedException("User must be logged in to access account resources.");
            }

            // Argument order differs from the id overload: user id first, then account name.
            var membership = userService.GetMembership(securityContext.User.UserId, accountName);
            SetMembership(membership);
        }

        /// <summary>
        /// A null membership throws UnauthorizedException.
        /// </summary>
        private void SetMembership(AccountUser membership)
        {
            if (membership != null)
            {
                // Two-factor is demanded only for Standard logins; token and build worker logins
                // pass even when the account requires it.
                if (membership.Account.RequireTwoFactorAuth && 
                    securityContext.LoginMethod == FormsLoginMethod.Standard && 
                    !securityContext.User.TwoFactorAuthEnabled)
                {
                    throw new ForbiddenException("To access this account user must have Two-Factor Authentication (2FA) enabled.");
                }
                securityContext.Membership = membership;
                securityContext.Account = membership.Account;
                securityContext.Permissions = roleService.GetRolePermissions(membership.Role);

                // The check reads the account just stored on the context, so it runs after
                // Membership, Account and Permissions have been assigned.
                if (IsLoginMethodDisabled(securityContext.Account.DisabledLoginMethods, securityContext.LoginMethod))
                {
                    throw new UnauthorizedException("Account cannot be accessed with current authentication method.");
                }
            }
            else
            {
                throw new UnauthorizedException("Account not found or access denied.");
            }
        }

        /// <summary>
        /// disabledLoginMethods is a semicolon-separated list of enum names; for example
        /// "Token;BuildWorkerApi" with a Token login returns true. Parsing here is case-sensitive,
        /// unlike the identity parsing above, and an unknown name throws ArgumentException.
        /// </summary>
        private bool IsLoginMethodDisabled(string disabledLoginMethods, FormsLoginMethod loginMethod)
        {
            if (String.IsNullOrEmpty(disabledLoginMethods))
            {
                return false;
            }

            return disabledLoginMethods.Split(';')
                .Select(s => (FormsLoginMethod)Enum.Parse(typeof(FormsLoginMethod), s))
                .Any(method => method == loginMethod);
        }
    }
}
