/*
 * GitLab update carrying only a required access token, with no server URL.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class UpdateGitLabAuthorizationRequest
    {
        [Required]
        public string AccessToken { get; set; }
    }
}
