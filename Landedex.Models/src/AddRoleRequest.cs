/*
 * Request to create a role, carrying only a required, non-empty name.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class AddRoleRequest
    {
        [Required]
        public string Name { get; set; }
    }
}
