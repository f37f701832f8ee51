/*
 * Defines a named role within one account, with its permissions held as JSON text and the
 * memberships assigned to it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class Role
    {
        public int RoleId { get; set; }

        public int AccountId { get; set; }

        public virtual Account Account { get; set; }

        public virtual ICollection<AccountUser> Members { get; set; }

        /// <summary>
        /// Required, up to 100 characters.
        /// </summary>
        [Required, StringLength(100)]
        public string Name { get; set; }

        /// <summary>
        /// IsSystem is a plain flag, and no rule tied to it is enforced in this class.
        /// </summary>
        public bool IsSystem { get; set; }

        /// <summary>
        /// The permissions are stored as raw JSON text, and nothing here parses them.
        /// </summary>
        public string PermissionsJson { get; set; }

        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
    }
}
