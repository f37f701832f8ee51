/*
 * Request to change a password; both the old and the new password must be supplied and non-empty.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class ChangePasswordRequest
    {
        [Required]
		public string OldPassword { get; set; }
        [Required]
		public string NewPassword { get; set; }
    }
}
