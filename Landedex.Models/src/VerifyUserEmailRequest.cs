/*
 * Email verification request carrying a single required token.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class VerifyUserEmailRequest
    {
        [Required]
		public string Token { get; set; }
    }
}
