/*
 * Input for KilnAuthorization; the site name and access token are both required, and no timestamp
 * is accepted.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class KilnAuthorizationRequest
    {
        [Required]
        public string SiteName { get; set; }
        [Required]
        public string AccessToken { get; set; }
    }
}
