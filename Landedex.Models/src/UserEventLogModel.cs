/*
 * User entry for an event log: id, collaborator flag, name, email, GitHub team and role name.
 */
namespace Landedex.Models
{
    public class UserEventLogModel
    {
        public int UserId { get; set; }
        public bool IsCollaborator { get; set; }
        public string FullName { get; set; }
        public string Email { get; set; }
        public string GitHubTeamName { get; set; }
        public string RoleName { get; set; }
    }
}
