/*
 * Stores configuration JSON for a required BuildJob, with the string JobId as primary key.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Entities
{
    public class BuildJobConfiguration
    {
        [Key]
        public string JobId { get; set; }

        [Required]
        public virtual BuildJob BuildJob { get; set; }

        public string ConfigurationJson { get; set; }
    }
}
