/*
 * An invitation of one email address to an account with a role. Its id is a string, while the role
 * and account ids are ints.
 */
using System;
using System.Collections.Generic;

namespace Landedex.Models
{
    public class UserInvitationModel
    {
        public string UserInvitationId { get; set; }
        public string Email { get; set; }
        public int RoleId { get; set; }
        public string RoleName { get; set; }
        public int AccountId { get; set; }
        public string AccountName { get; set; }
        public DateTimeOffset Created { get; set; }
    }
}
