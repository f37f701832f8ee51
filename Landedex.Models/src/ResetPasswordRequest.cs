/*
 * Request carrying the reset token and the new password, both required and non-empty.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class ResetPasswordRequest
    {
        [Required]
		public string Token { get; set; }
		[Required]
		public string Password { get; set; }
    }
}
