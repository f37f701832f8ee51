/*
 * Holds the signed-in membership, user, account, login method and permission names, and answers
 * authorization checks from them. Permission checks compare requested names, ignoring case, with
 * the stored list. Access-right checks find the right for the membership's role by name. Holding
 * the "DenyAllProjectsEnvironments" permission turns a missing right from allowed into denied.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Services
{
    public class SecurityContext : ISecurityContext
    {
        private AccountUser _membership;
        private User _user;
        private Account _account;
        private IList<string> currentPermissions;
        private FormsLoginMethod _loginMethod;

        public AccountUser Membership
        {
            get { return _membership; }
            set { _membership = value; }
        }

        public User User
        {
            get { return _user; }
            set { _user = value; }
        }

        public Account Account
        {
            get { return _account; }
            set { _account = value; }
        }

        public FormsLoginMethod LoginMethod
        {
            get { return _loginMethod; }
            set { _loginMethod = value; }
        }

        public IList<string> Permissions
        {
            get { return currentPermissions; }
            set { currentPermissions = value; }
        }

        public void RequirePermission(params string[] permissions)
        {
            if (!HasPermission(permissions))
                throw new ForbiddenException("You do not have required permissions to perform this action.");
        }

        /// <summary>
        /// Returns true as soon as any requested name is in the list, so ("view", "edit") against
        /// {"Edit"} gives true; a null or empty stored list gives false for every request.
        /// </summary>
        public bool HasPermission(params string[] permissions)
        {
            if (permissions == null || permissions.Length == 0)
                throw new ArgumentNullException("permission");

            if (Permissions == null || Permissions.Count == 0)
                return false;

            // The wildcard is looked for among the requested names, not the stored ones, and only
            // counts once the stored list is non-empty.
            if (permissions.Contains("*"))
                return true;

            foreach (var permission in permissions)
            {
                if (Permissions.Contains(permission, StringComparer.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when no rights are given, or when no right matches and the deny permission
        /// is absent. Returns false when a matching right is allowed. Throws when the matching
        /// right is disallowed, or when none matches while the deny permission is held.
        /// </summary>
        public bool RequireAccessRight(IEnumerable<IAccessRight> accessRights, string accessRightName)
        {
            if (accessRights == null || accessRights.Count() == 0)
                return true;

            var rightStatus = GetAccessRight(Membership, accessRights, accessRightName);

            if (rightStatus != null && !rightStatus.Allowed || 
                HasPermission("DenyAllProjectsEnvironments") && rightStatus == null)
                throw new UnauthorizedException("You do not have rights to perform this action.");
            if (rightStatus == null)
                return true;

            return false;
        }

        public bool IsAccessRightAllowed(IEnumerable<IAccessRight> accessRights, string accessRightName)
        {
            return IsAccessRightAllowed(Membership, accessRights, accessRightName);
        }

        /// <summary>
        /// With a matching right, its Allowed flag decides; with none, the result is true unless
        /// "DenyAllProjectsEnvironments" is held.
        /// </summary>
        public bool IsAccessRightAllowed(AccountUser membership, IEnumerable<IAccessRight> accessRights, string accessRightName)
        {
            var rightStatus = GetAccessRight(membership, accessRights, accessRightName);

            if (HasPermission("DenyAllProjectsEnvironments"))
                return rightStatus != null && rightStatus.Allowed;
            return rightStatus == null || rightStatus.Allowed;
        }

        /// <summary>
        /// The first right whose role id and name (ignoring case) match wins; a null membership or
        /// list yields null.
        /// </summary>
        private IAccessRight GetAccessRight(AccountUser membership, IEnumerable<IAccessRight> accessRights, string accessRightName)
        {
            if (membership != null && accessRights != null)
                return accessRights.FirstOrDefault(r => r.RoleId == membership.Role.RoleId && 
                    r.RightName.Equals(accessRightName, StringComparison.OrdinalIgnoreCase));
            return null;
        }
    }
}
