/*
 * Plain data of one account membership; its flags and dates are stored values, not computed ones.
 */
using System;

namespace Landedex.Models
{
    /// <summary>
    /// A user's membership of an account: identity, role and team.
    /// </summary>
    public class UserModel
    {
        public int AccountId { get; set; }
        public string AccountName { get; set; }
        /// <summary>
        /// IsOwner and IsCollaborator are independent flags.
        /// </summary>
        public bool IsOwner { get; set; }
        public bool IsCollaborator { get; set; }
        public int UserId { get; set; }
        public string FullName { get; set; }
        public string Email { get; set; }
        public int RoleId { get; set; }
        public string RoleName { get; set; }
        public string GitHubTeamName { get; set; }
        public bool TwoFactorAuthEnabled { get; set; }
        /// <summary>
        /// Created always has a value; Updated is nullable and may be absent.
        /// </summary>
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
    }
}
