/*
 * Update request for a build cache, picked by BuildCacheId, with a required Name. It carries no
 * CacheType.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class UpdateBuildCacheConfigurationRequest
    {
        public int BuildCacheId { get; set; }

        [Required]
        public string Name { get; set; }

        public object Settings { get; set; }
    }
}
