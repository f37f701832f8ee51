/*
 * Request carrying a required, non-empty access token for importing GitHub App installations.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class ImportGitHubAppInstallationsRequest
    {
        [Required]
        public string AccessToken { get; set; }
    }
}
