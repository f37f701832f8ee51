/*
 * A GitHub team with its local team id, a selection flag and a role; because RoleId is nullable, a
 * team can carry no role.
 */
namespace Landedex.Models
{
    public class GitHubTeamModel
    {
        public int GitHubTeamId { get; set; }
        public int TeamId { get; set; }
        public string TeamName { get; set; }

        public bool IsSelected { get; set; }
        public int? RoleId { get; set; }
        public string RoleName { get; set; }
    }
}
