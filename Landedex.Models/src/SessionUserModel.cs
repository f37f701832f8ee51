/*
 * User data for a session: id, email, avatar hash, usernames on source hosts, a two-factor flag,
 * full name, page size and timestamps.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class SessionUserModel
    {
        public int UserId { get; set; }
        public string Email { get; set; }
        public string GravatarHash { get; set; }
        public string BitBucketUsername { get; set; }
        public string GitHubUsername { get; set; }
        public string VsoUsername { get; set; }
        public string GitLabUserId { get; set; }
        public bool TwoFactorAuthEnabled { get; set; }
        /// <summary>
        /// FullName is the only required member, so validation fails on a null, empty or whitespace
        /// name.
        /// </summary>
        [Required]
        public string FullName { get; set; }
        public int PageSize { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
    }
}
