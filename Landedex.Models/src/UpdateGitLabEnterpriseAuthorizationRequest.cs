/*
 * Input for GitLabEnterpriseAuthorization: the URL and access token are required, SkipSslCheck
 * defaults to false, and no timestamp is supplied.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class UpdateGitLabEnterpriseAuthorizationRequest
    {
        [Required]
        public string Url { get; set; }
        [Required]
        public string AccessToken { get; set; }
        public bool SkipSslCheck { get; set; }
    }
}
