/*
 * Changes a collaborator's role, identified by a user id and a role id.
 */
namespace Landedex.Models
{
    public class UpdateAccountCollaboratorRequest
    {
        public int UserId { get; set; }
        public int RoleId { get; set; }
    }
}
