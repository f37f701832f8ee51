/*
 * Initial setup input; Required makes validation reject a missing admin name, email or password.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class SetupRequest
    {
        [Required]
        public string AdminName { get; set; }

        [Required]
        public string AdminEmail { get; set; }

        [Required]
        public string AdminPassword { get; set; }

        public bool SubscribeServerUpdates { get; set; }
    }
}
