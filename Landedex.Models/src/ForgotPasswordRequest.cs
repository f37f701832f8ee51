/*
 * Password-reset request by email; Email is required, and the reCAPTCHA response is not.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class ForgotPasswordRequest
    {
        [Required]
		public string Email { get; set; }
		public string RecaptchaResponse { get; set; }
    }
}
