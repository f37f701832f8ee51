/*
 * Records an invitation for an email address to join an account with a given role.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class UserInvitation
    {
        /// <summary>
        /// A string key of up to 30 characters, taken as the key because its name follows the class
        /// name.
        /// </summary>
        [StringLength(30)]
        public string UserInvitationId { get; set; }

        public int AccountId { get; set; }

        public virtual Account Account { get; set; }

        /// <summary>
        /// Email has neither a length limit nor Required here.
        /// </summary>
        public string Email { get; set; }

        public int RoleId { get; set; }

        public virtual Role Role { get; set; }

        public DateTimeOffset Created { get; set; }
    }
}
