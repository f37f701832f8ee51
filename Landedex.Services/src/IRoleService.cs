/*
 * Declares role management for an account: reading roles and their permission strings, converting
 * a role to a model with or without permissions, building a permissions template, and adding,
 * updating and deleting roles, all synchronously.
 */
using Landedex.Entities;
using Landedex.Models;
using System.Collections.Generic;

namespace Landedex.Services
{
    public interface IRoleService
    {
        IList<Role> GetRoles(Account account);
        Role GetRole(int roleId);
        IList<string> GetRolePermissions(Role role);
        RoleModel ConvertRoleToModel(Role role, bool withPermissions);
        IList<PermissionGroup> GetPermissionsTemplate(IList<string> allowedPermissions);
        /// <summary>
        /// Combines an account, the right definitions and the access-right entries into one
        /// security descriptor model; no role is passed in.
        /// </summary>
        SecurityDescriptorModel BuildSecurityDescriptor(Account account, AceAccessRightDefinition[] rightDefinitions, IEnumerable<IAccessRight> accessRights);
        /// <summary>
        /// Unlike AddRole, this takes only a name and no permission array.
        /// </summary>
        Role AddSystemRole(Account account, string name);
        Role AddRole(Account account, string name, string[] permissions);
        Role UpdateRole(Role role, string name, string[] permissions);
        void DeleteRole(Role role);
    }
}
