/*
 * Defines each access right as a string constant tagged with PermissionAttribute and derives role
 * permission lists from those tags by reflection. Each static getter reads the public fields of
 * the type and keeps those whose attribute passes a test on Group or DefaultRole. It returns their
 * constant values as an array. To add a permission, add a const with the attribute; a constant
 * without the attribute passes no getter's filter, because an empty attribute list makes Any
 * false.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Landedex.Models
{
    public class Permission
    {
        /// <summary>
        /// The getters test only Group "Deny" and DefaultRole values "System" and "User"; a field
        /// that omits DefaultRole leaves it null.
        /// </summary>
        [AttributeUsage(AttributeTargets.Field)]
        public class PermissionAttribute : Attribute
        {
            public string DefaultRole { get; set; }
            public string Group { get; set; }
            public string Description { get; set; }
        }

        [Permission(Group = "Settings", Description = "Configure system settings", DefaultRole = "System")]
        public const string ConfigureSystemSettings = "ConfigureSystemSettings";

        [Permission(Group = "Scheduler", Description = "Configure scheduled tasks", DefaultRole = "System")]
        public const string ConfigureScheduledTasks = "ConfigureScheduledTasks";

        /// <summary>
        /// The only Deny-group constant; it has no DefaultRole, so it fails the non-Deny test but
        /// passes the non-System test.
        /// </summary>
        [Permission(Group = "Deny", Description = "Deny all projects and environments, unless explicitly allowed")]
        public const string DenyAllProjectsEnvironments = "DenyAllProjectsEnvironments";

        [Permission(Group = "Projects", Description = "Create, delete projects, update project settings")]
        public const string ManageProjects = "ManageProjects";

        [Permission(Group = "Projects", Description = "Update project settings")]
        public const string UpdateProjectSettings = "UpdateProjectSettings";

        [Permission(Group = "Projects", Description = "Run project builds")]
        public const string RunProjectBuild = "RunProjectBuild";

        [Permission(Group = "Environments", Description = "Create, delete environments, update environment settings")]
        public const string ManageEnvironments = "ManageEnvironments";
        
        [Permission(Group = "Environments", Description = "Update environment settings")]
        public const string UpdateEnvironmentSettings = "UpdateEnvironmentSettings";

        [Permission(Group = "Environments", Description = "Deploy to environment")]
        public const string DeployToEnvironment = "DeployToEnvironment";

        [Permission(Group = "BuildEnvironment", Description = "Configure build environment")]
        public const string ConfigureBuildEnvironment = "ConfigureBuildEnvironment";

        [Permission(Group = "Account", Description = "Update account details")]
        public const string UpdateAccountDetails = "UpdateAccountDetails";

        [Permission(Group = "Account", Description = "Update billing details")]
        public const string UpdateBillingDetails = "UpdateBillingDetails";

        [Permission(Group = "Account", Description = "Manage external application authorizations")]
        public const string ManageApplicationAuthorizations = "ManageApplicationAuthorizations";

        [Permission(Group = "Users", Description = "Add new user")]
        public const string AddUser = "AddUser";

        [Permission(Group = "Users", Description = "Update user details")]
        public const string UpdateUserDetails = "UpdateUserDetails";

        [Permission(Group = "Users", Description = "Delete user")]
        public const string DeleteUser = "DeleteUser";

        [Permission(Group = "Roles", Description = "Add new role")]
        public const string AddRole = "AddRole";

        [Permission(Group = "Roles", Description = "Update role details")]
        public const string UpdateRoleDetails = "UpdateRoleDetails";

        [Permission(Group = "Roles", Description = "Delete role")]
        public const string DeleteRole = "DeleteRole";

        /// <summary>
        /// Filters by Group only, so the two System-default constants stay in and only the Deny
        /// entry is dropped: 18 of the 19 tagged constants. Result order is whatever GetFields
        /// yields, which reflection does not guarantee.
        /// </summary>
        public static IList<string> GetSystemPermissions()
        {
            // The instance only supplies the type and the GetValue target; the fields are
            // constants, so any instance yields the same strings.
            var entity = new Permission();
            return entity.GetType().GetFields()
                .Where(f => f.GetCustomAttributes(typeof(PermissionAttribute), false)
                    .Any(a => ((PermissionAttribute)a).Group != "Deny"))
                .Select(p => p.GetValue(entity).ToString()).ToArray();
        }

        /// <summary>
        /// Requires both a non-System default and a non-Deny group, which drops
        /// ConfigureSystemSettings, ConfigureScheduledTasks and DenyAllProjectsEnvironments: 16 of
        /// 19. A null DefaultRole counts as non-System.
        /// </summary>
        public static IList<string> GetAdminPermissions()
        {
            var entity = new Permission();
            return entity.GetType().GetFields()
                .Where(f => f.GetCustomAttributes(typeof(PermissionAttribute), false)
                    .Any(a => ((PermissionAttribute)a).DefaultRole != "System" && ((PermissionAttribute)a).Group != "Deny"))
                .Select(p => p.GetValue(entity).ToString()).ToArray();
        }

        /// <summary>
        /// Like GetAdminPermissions but without the Deny test, so DenyAllProjectsEnvironments, with
        /// its null DefaultRole, is kept: 17 of 19.
        /// </summary>
        public static IList<string> GetAdminAllowedPermissions()
        {
            var entity = new Permission();
            return entity.GetType().GetFields()
                .Where(f => f.GetCustomAttributes(typeof(PermissionAttribute), false)
                    .Any(a => ((PermissionAttribute)a).DefaultRole != "System"))
                .Select(p => p.GetValue(entity).ToString()).ToArray();
        }

        /// <summary>
        /// Keeps only constants whose DefaultRole is exactly "User"; none of the constants above
        /// set that value, so as written this returns an empty array.
        /// </summary>
        public static IList<string> GetUserPermissions()
        {
            var entity = new Permission();
            return new Permission().GetType().GetFields()
                .Where(f => f.GetCustomAttributes(typeof(PermissionAttribute), false)
                    .Any(a => ((PermissionAttribute)a).DefaultRole == "User"))
                .Select(p => p.GetValue(entity).ToString()).ToArray();
        }
    }
}
