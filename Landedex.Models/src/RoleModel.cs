/*
 * Role data and the shapes that describe its permissions. A RoleModel holds its permissions in
 * named PermissionGroup entries, each listing RolePermissionModel items with an Allowed flag.
 * SecurityDescriptorModel pairs access-right definitions with a RoleAce list. AceAccessRight uses
 * a nullable Allowed, so a right can be true, false or unset.
 */
using System;
using System.Collections.Generic;

namespace Landedex.Models
{
    public class RoleModel
    {
        public int RoleId { get; set; }
        public string Name { get; set; }
        public bool IsSystem { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Updated { get; set; }

        /// <summary>
        /// Unlike the lists in SecurityDescriptorModel, Groups is not initialized and starts null.
        /// </summary>
        public IList<PermissionGroup> Groups { get; set; }
    }

    public class PermissionGroup
    {
        public string Name { get; set; }
        public IList<RolePermissionModel> Permissions { get; set; }
    }

    public class RolePermissionModel
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Allowed { get; set; }
    }

    public class SecurityDescriptorModel
    {
        public IList<AceAccessRightDefinition> AccessRightDefinitions { get; set; }
        public IList<RoleAce> RoleAces { get; set; }
        /// <summary>
        /// Starts both lists empty rather than null, so entries can be added straight away without
        /// a null check.
        /// </summary>
        public SecurityDescriptorModel()
        {
            AccessRightDefinitions = new List<AceAccessRightDefinition>();
            RoleAces = new List<RoleAce>();
        }
    }

    public class AceAccessRight
    {
        public string Name { get; set; }
        public bool? Allowed { get; set; }
    }

    public class AceAccessRightDefinition
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
