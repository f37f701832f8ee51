/*
 * Stores a security descriptor as JSON for a required Project, keyed by the integer ProjectId.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Entities
{
    public class ProjectSecurityDescriptor
    {
        [Key]
        public int ProjectId { get; set; }

        [Required]
        public virtual Project Project { get; set; }

        public string SecurityDescriptorJson { get; set; }
    }
}
