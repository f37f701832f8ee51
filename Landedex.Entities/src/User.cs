/*
 * Represents a person who signs in, with name, email, password and salt, usernames on linked
 * source-control services, email verification, API token, notification settings and two-factor
 * data. Account memberships come through AccountUser, so one user can belong to several accounts
 * with a different role in each. The notification members match those of AccountUser through
 * IHaveNotificationSettings.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class User : IHaveNotificationSettings
    {
        public int UserId { get; set; }
        public virtual ICollection<AccountUser> Accounts { get; set; }
        [Required]
        public string FullName { get; set; }
        /// <summary>
        /// Required and capped at 256 characters, and no uniqueness is declared here.
        /// </summary>
        [Required, StringLength(256)]
        public string Email { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Password and Salt are plain strings, and this class neither hashes nor checks them.
        /// </summary>
        public string Salt { get; set; }
        public string ResetPasswordToken { get; set; }
        /// <summary>
        /// ResetPasswordTokenIssued and EmailVerificationTokenIssued use DateTime rather than
        /// DateTimeOffset, unlike the other times, so they carry no offset and must be compared in
        /// one consistent time base.
        /// </summary>
        public System.DateTime? ResetPasswordTokenIssued { get; set; }
        [StringLength(100)]
        public string GitHubUsername { get; set; }
        [StringLength(100)]
        public string BitBucketUsername { get; set; }
        [StringLength(200)]
        public string VsoUsername { get; set; }
        [StringLength(100)]
        public string GitHubEnterpriseUsername { get; set; }
        [StringLength(100)]
        public string StashUsername { get; set; }
        /// <summary>
        /// GitLab is identified by a user id, while the other services use a username.
        /// </summary>
        [StringLength(100)]
        public string GitLabUserId { get; set; }

        /// <summary>
        /// A non-nullable int, so a user always has a page size, though 0 is possible at this
        /// level.
        /// </summary>
        public int PageSize { get; set; }

        public bool UnverifiedEmail { get; set; }

        [StringLength(50)]
        public string EmailVerificationToken { get; set; }

        public System.DateTime? EmailVerificationTokenIssued { get; set; }

        public string VerificationEmailIPAddress { get; set; }

        /// <summary>
        /// 50 characters is room for a textual IPv6 address, which is at most 45 characters.
        /// </summary>
        [StringLength(50)]
        public string LastIPAddress { get; set; }

        [StringLength(200)]
        public string ApiToken { get; set; }
        public System.DateTimeOffset? ApiTokenGenerated { get; set; }

        public string SuccessfulBuildNotification { get; set; }

        public string FailedBuildNotification { get; set; }

        public bool NotifyWhenBuildStatusChangedOnly { get; set; }

        public string SuccessfulDeploymentNotification { get; set; }

        public string FailedDeploymentNotification { get; set; }

        public bool NotifyWhenDeploymentStatusChangedOnly { get; set; }

        /// <summary>
        /// The flag is stored apart from the key and recovery codes, so keep them in step when
        /// changing either.
        /// </summary>
        public bool TwoFactorAuthEnabled { get; set; }

        public string TwoFactorAuthKey { get; set; }

        public string TwoFactorAuthRecoveryCodes { get; set; }
        public System.DateTimeOffset Created { get; set; }
        public System.DateTimeOffset? Updated { get; set; }
    }
}
