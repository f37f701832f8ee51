/*
 * Stores configuration JSON for a required Job, with the string JobId as primary key.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Entities
{
    public class JobConfiguration
    {
        [Key]
        public string JobId { get; set; }

        [Required]
        public virtual Job Job { get; set; }

        public string ConfigurationJson { get; set; }
    }
}
