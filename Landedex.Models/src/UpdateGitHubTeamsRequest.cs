/*
 * Carries a list of GitHubTeamModel entries, each with its selection flag and role, in one
 * request.
 */
using System.Collections.Generic;

namespace Landedex.Models
{
    public class UpdateGitHubTeamsRequest
    {
        public IList<GitHubTeamModel> Teams { get; set; }
    }
}
