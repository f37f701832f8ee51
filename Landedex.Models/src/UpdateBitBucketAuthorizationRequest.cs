/*
 * Bitbucket username and password update; both are required, and none of the OAuth fields of
 * BitBucketAuthorization appear here.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class UpdateBitBucketAuthorizationRequest
    {
        [Required]
        public string Username { get; set; }
        [Required]
        public string Password { get; set; }
    }
}
