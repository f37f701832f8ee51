/*
 * Build cache configuration tied to an account by AccountId, with untyped Settings. Updated is
 * nullable, while Created always holds a value.
 */
using System;

namespace Landedex.Models
{
    public class BuildCacheConfigurationModel
    {
        public int BuildCacheId { get; set; }
        public int AccountId { get; set; }
        public string Name { get; set; }
        public string CacheType { get; set; }
        public object Settings { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
    }
}
