/*
 * Stores a project's build configuration as JSON text, keyed by ProjectId so each project has at
 * most one configuration.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Entities
{
    public class BuildConfiguration
    {
        [Key]
        public int ProjectId { get; set; }

        [Required]
        public virtual Project Project { get; set; }

        public string ConfigurationJson { get; set; }
    }
}
