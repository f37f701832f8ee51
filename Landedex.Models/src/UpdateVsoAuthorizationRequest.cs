/*
 * Update input with a required account name and a required access token.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class UpdateVsoAuthorizationRequest
    {
        [Required]
        public string AccountName { get; set; }
        [Required]
        public string AccessToken { get; set; }
    }
}
