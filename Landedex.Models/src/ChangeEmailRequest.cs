/*
 * Request carrying the new email address, which validation requires to be non-empty.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class ChangeEmailRequest
    {
        [Required]
        public string NewEmail { get; set; }
    }
}
