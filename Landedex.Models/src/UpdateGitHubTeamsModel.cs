/*
 * GitHub team settings update: an authorization flag, the teams and the roles.
 */
using System.Collections.Generic;

namespace Landedex.Models
{
    public class UpdateGitHubTeamsModel
    {
        public bool AuthorizationRequired { get; set; }
        public IList<GitHubTeamModel> Teams { get; set; }
        public IList<RoleModel> Roles { get; set; }
    }
}
