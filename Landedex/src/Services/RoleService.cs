/*
 * Reads, creates, edits and deletes an account's roles, converts them to view models, and builds
 * permission and access-right grids for editing. System roles are created only through
 * AddSystemRole, and their permissions always come from the role name, so the stored JSON is never
 * read for them. Custom roles go through ValidateRole before every add or update, which checks the
 * name, its uniqueness in the account, and that each permission is one an administrator may grant.
 * AddRole, UpdateRole and DeleteRole commit the unit of work right away; AddSystemRole leaves
 * committing to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;

namespace Landedex.Services
{
    /// <summary>
    /// Roles keep their permission names as a JSON array. The system roles take theirs from the
    /// Permission defaults by name, so a permission added later reaches them too.
    /// </summary>
    public class RoleService : IRoleService
    {
        public const string SystemAdministratorRole = "System Administrator";
        public const string AdministratorRole = "Administrator";
        public const string UserRole = "User";

        private IRoleRepository roleRepository;
        private IUnitOfWork unitOfWork;

        public RoleService(IRoleRepository roleRepository, IUnitOfWork unitOfWork)
        {
            this.roleRepository = roleRepository;
            this.unitOfWork = unitOfWork;
        }

        public IList<Role> GetRoles(Account account)
        {
            // Sorted by name, so lists and the security descriptor show roles in the same stable
            // order.
            return roleRepository.GetMany(r => r.AccountId == account.AccountId).OrderBy(r => r.Name).ToList();
        }

        public Role GetRole(int roleId)
        {
            var role = roleRepository.GetById(roleId);
            if (role == null)
            {
                // A missing role becomes an exception rather than null, so callers can use the
                // result without checking it.
                throw new ResourceNotFoundException("Role with ID={0} was not found", roleId);
            }
            return role;
        }

        public IList<string> GetRolePermissions(Role role)
        {
            // System roles skip PermissionsJson, so whatever is stored for them has no effect
            // here.
            if (role.IsSystem)
            {
                return GetSystemRolePermissions(role.Name);
            }
            // An empty or missing JSON value means no permissions, not an error.
            return string.IsNullOrEmpty(role.PermissionsJson) ? new List<string>() : JsonUtility.Deserialize<List<string>>(role.PermissionsJson);
        }

        public RoleModel ConvertRoleToModel(Role role, bool withPermissions)
        {
            return new RoleModel
            {
                RoleId = role.RoleId,
                Name = role.Name,
                IsSystem = role.IsSystem,
                Created = role.Created,
                Updated = role.Updated,
                Groups = withPermissions ? GetPermissionsTemplate(GetRolePermissions(role)) : null
            };
        }

        /// <summary>
        /// Every permission Permission declares, grouped as its attribute says, with Allowed set
        /// for the names given.
        /// </summary>
        public IList<PermissionGroup> GetPermissionsTemplate(IList<string> allowedPermissions)
        {
            var allowed = allowedPermissions ?? new List<string>();
            // Each public static field of Permission is read with GetValue(null) and cast to
            // string. Fields without PermissionAttribute are dropped, and groups keep the order in
            // which their first field appears.
            return typeof(Permission).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Select(f => new { Name = (string)f.GetValue(null), Attribute = f.GetCustomAttribute<Permission.PermissionAttribute>() })
                .Where(p => p.Attribute != null)
                .GroupBy(p => p.Attribute.Group)
                .Select(g => new PermissionGroup
                {
                    Name = g.Key,
                    Permissions = g.Select(p => new RolePermissionModel
                    {
                        Name = p.Name,
                        Description = p.Attribute.Description,
                        Allowed = allowed.Contains(p.Name)
                    }).ToList()
                }).ToList();
        }

        /// <summary>
        /// One entry per role of the account. The administrator roles can do everything anyway,
        /// so they are marked IsAdmin and their rights are not edited.
        /// </summary>
        public SecurityDescriptorModel BuildSecurityDescriptor(Account account, AceAccessRightDefinition[] rightDefinitions, IEnumerable<IAccessRight> accessRights)
        {
            // A null collection of rights is treated as empty, so every cell comes out as null.
            var rights = (accessRights ?? Enumerable.Empty<IAccessRight>()).ToList();
            var model = new SecurityDescriptorModel();
            model.AccessRightDefinitions = rightDefinitions.ToList();
            foreach (var role in GetRoles(account))
            {
                model.RoleAces.Add(new RoleAce
                {
                    RoleId = role.RoleId,
                    IsAdmin = IsAdminRole(role),
                    AccessRights = rightDefinitions.Select(d => new AceAccessRight
                    {
                        Name = d.Name,
                        Allowed = rights.Where(r => r.RoleId == role.RoleId && r.RightName == d.Name).Select(r => (bool?)r.Allowed).FirstOrDefault()
                    }).ToList()
                });
            }
            return model;
        }

        /// <summary>
        /// Added to the unit of work only; the caller commits it with the account.
        /// </summary>
        public Role AddSystemRole(Account account, string name)
        {
            var role = new Role
            {
                Account = account,
                Name = name,
                IsSystem = true,
                PermissionsJson = JsonUtility.Serialize(GetSystemRolePermissions(name), false),
                Created = DateTime.UtcNow
            };
            roleRepository.Add(role);
            return role;
        }

        public Role AddRole(Account account, string name, string[] permissions)
        {
            // Passing 0 as the role to exclude means the name is checked against all of the
            // account's roles.
            ValidateRole(account.AccountId, 0, name, permissions);
            var role = new Role
            {
                Account = account,
                Name = name.Trim(),
                PermissionsJson = JsonUtility.Serialize(permissions.Distinct().ToList(), false),
                Created = DateTime.UtcNow
            };
            roleRepository.Add(role);
            Save();
            return role;
        }

        public Role UpdateRole(Role role, string name, string[] permissions)
        {
            // This check runs before validation, so a system role is refused even when the new
            // values would be valid.
            if (role.IsSystem)
            {
                throw new BusinessLogicException("System role cannot be updated.");
            }
            ValidateRole(role.AccountId, role.RoleId, name, permissions);
            role.Name = name.Trim();
            role.PermissionsJson = JsonUtility.Serialize(permissions.Distinct().ToList(), false);
            role.Updated = DateTime.UtcNow;
            roleRepository.Update(role);
            Save();
            return role;
        }

        public void DeleteRole(Role role)
        {
            if (role.IsSystem)
            {
                throw new BusinessLogicException("System role cannot be deleted.");
            }
            // A null Members collection counts as no members.
            if (role.Members != null && role.Members.Count > 0)
            {
                throw new BusinessLogicException("Role cannot be deleted while it has users assigned.");
            }
            roleRepository.Delete(role);
            Save();
        }

        private void ValidateRole(int accountId, int roleId, string name, string[] permissions)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new BusinessLogicException("Role name is required.");
            }
            var trimmedName = name.Trim();
            // The comparison uses the trimmed name, which is also the form that gets stored. The
            // role with roleId is excluded, so an update may keep its own name.
            if (roleRepository.Get(r => r.AccountId == accountId && r.RoleId != roleId && r.Name == trimmedName) != null)
            {
                throw new BusinessLogicException("Role with such name already exists.");
            }
            // Custom roles may hold only what an administrator may grant.
            var unknown = (permissions ?? new string[0]).Except(Permission.GetAdminAllowedPermissions()).ToList();
            if (unknown.Count > 0)
            {
                throw new BusinessLogicException("Unknown or not allowed permissions: " + string.Join(", ", unknown));
            }
        }

        private static IList<string> GetSystemRolePermissions(string roleName)
        {
            switch (roleName)
            {
                case SystemAdministratorRole: return Permission.GetSystemPermissions();
                case AdministratorRole: return Permission.GetAdminPermissions();
                // Any other name, including UserRole, gets the user permissions.
                default: return Permission.GetUserPermissions();
            }
        }

        private static bool IsAdminRole(Role role)
        {
            return role.IsSystem && (role.Name == SystemAdministratorRole || role.Name == AdministratorRole);
        }

        private void Save()
        {
            unitOfWork.Commit();
        }
    }
}
