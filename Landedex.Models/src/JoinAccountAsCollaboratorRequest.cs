/*
 * Request to join an account as a collaborator using a required invitation id string.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class JoinAccountAsCollaboratorRequest
    {
        [Required]
        public string InvitationId { get; set; }
    }
}
