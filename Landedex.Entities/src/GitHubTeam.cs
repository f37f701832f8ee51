/*
 * Maps a GitHub team to an account and a role, and holds the account memberships that point at it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class GitHubTeam
    {
        public int GitHubTeamId { get; set; }

        public int AccountId { get; set; }

        public virtual Account Account { get; set; }

        /// <summary>
        /// Members are the AccountUser rows whose GitHubTeamId refers to this team.
        /// </summary>
        public virtual ICollection<AccountUser> Members { get; set; }

        /// <summary>
        /// TeamId is separate from GitHubTeamId, which is the row key.
        /// </summary>
        public int TeamId { get; set; }

        public string TeamName { get; set; }

        public int RoleId { get; set; }

        public virtual Role Role { get; set; }

        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
    }
}
