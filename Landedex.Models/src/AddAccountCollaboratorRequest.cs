/*
 * Request to add a collaborator by a required, non-empty email, with a role id.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class AddAccountCollaboratorRequest
    {
        [Required]
        public string Email { get; set; }
        public int RoleId { get; set; }
    }
}
