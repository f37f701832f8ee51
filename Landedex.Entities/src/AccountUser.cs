/*
 * Links one user to one account and carries that membership's role, optional GitHub team, owner
 * and collaborator flags, API token and notification preferences. It implements
 * IHaveNotificationSettings with the same six notification members as User, so code can treat
 * per-account and per-user settings alike.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class AccountUser : IHaveNotificationSettings
    {
        [ForeignKey("Account")]
        public int AccountId { get; set; }

        public virtual Account Account { get; set; }

        [ForeignKey("User")]
        public int UserId { get; set; }

        public virtual User User { get; set; }

        /// <summary>
        /// There is no ForeignKey attribute here, so the pairing with GitHubTeam relies on the
        /// matching property name; null means no team is linked.
        /// </summary>
        public int? GitHubTeamId { get; set; }

        public virtual GitHubTeam GitHubTeam { get; set; }

        public bool IsOwner { get; set; }

        public bool IsCollaborator { get; set; }

        /// <summary>
        /// RoleId is a non-nullable int, so every membership points at a role.
        /// </summary>
        public int RoleId { get; set; }

        public virtual Role Role { get; set; }

        /// <summary>
        /// The token can be up to 200 characters long, and ApiTokenGenerated is nullable and may
        /// hold no time.
        /// </summary>
        [StringLength(200)]
        public string ApiToken { get; set; }
        public System.DateTimeOffset? ApiTokenGenerated { get; set; }

        public string SuccessfulBuildNotification { get; set; }

        public string FailedBuildNotification { get; set; }

        public bool NotifyWhenBuildStatusChangedOnly { get; set; }

        public string SuccessfulDeploymentNotification { get; set; }

        public string FailedDeploymentNotification { get; set; }
        
        public bool NotifyWhenDeploymentStatusChangedOnly { get; set; }

    }
}
