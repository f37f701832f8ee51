/*
 * Holds one JSON settings string per build cloud, keyed by that cloud's own id.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Entities
{
    public class BuildCloudSettings
    {
        /// <summary>
        /// Because the key is also the BuildCloud reference, each cloud has at most one settings
        /// row.
        /// </summary>
        [Key]
        public int BuildCloudId { get; set; }

        [Required]
        public virtual BuildCloud BuildCloud { get; set; }

        public string SettingsJson { get; set; }
    }
}
