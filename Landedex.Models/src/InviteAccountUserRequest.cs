/*
 * Request to invite a user by a required email, with a role id that defaults to 0.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class InviteAccountUserRequest
    {
        [Required]
        public string Email { get; set; }
        public int RoleId { get; set; }
    }
}
