/*
 * Records one GitHub App installation linked to an account, with the target it was installed on,
 * the target's name and its avatar.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class GitHubAppInstallation
    {
        public int GitHubAppInstallationId { get; set; }

        /// <summary>
        /// There is no ForeignKey attribute here, so the link to Account rests on the matching
        /// property name.
        /// </summary>
        public int AccountId { get; set; }

        public virtual Account Account { get; set; }

        /// <summary>
        /// InstallationId and TargetId are separate from GitHubAppInstallationId, which is the row
        /// key.
        /// </summary>
        public int InstallationId { get; set; }

        public int TargetId { get; set; }

        public string TargetType { get; set; }

        [StringLength(100)]
        public string TargetName { get; set; }

        public string AvatarUrl { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
    }
}
