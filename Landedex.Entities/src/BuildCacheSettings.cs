/*
 * Stores one build cache's settings as a JSON string; the key is the cache's id, so each cache has
 * at most one settings row.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class BuildCacheSettings
    {
        [Key]
        public int BuildCacheId { get; set; }
        [Required]
        public virtual BuildCache BuildCache { get; set; }
        public string SettingsJson { get; set; }
    }
}
