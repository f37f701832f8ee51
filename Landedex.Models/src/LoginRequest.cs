/*
 * Login credentials; Email and Password are required, while the account name, remember-me flag and
 * two-factor code are optional.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class LoginRequest
    {
        [Required]
        public string Email { get; set; }
        [Required]
        public string Password { get; set; }
        public string AccountName { get; set; }
		public bool RememberMe { get; set; }
		public string TwoFactorAuthCode { get; set; }
    }
}
