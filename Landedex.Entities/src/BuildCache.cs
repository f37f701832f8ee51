/*
 * Persists a named build cache owned by an account. It may be bound to one build environment, and
 * its type-specific settings sit in a separate BuildCacheSettings row keyed by the cache's id.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class BuildCache
    {
        public int BuildCacheId { get; set; }

        #region Account

        public int AccountId { get; set; }
        public virtual Account Account { get; set; }
        #endregion

        [StringLength(100)]
        public string Name { get; set; }

        #region BuildEnvironment

        /// <summary>
        /// Nullable foreign key, so a cache need not belong to any build environment.
        /// </summary>
        [ForeignKey("BuildEnvironment")]
        public int? BuildEnvironmentId { get; set; }
        public virtual BuildEnvironment BuildEnvironment { get; set; }
        #endregion

        [StringLength(100)]
        public string CacheType { get; set; }

        public virtual BuildCacheSettings Settings { get; set; }

        public bool IsDeleted { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
    }
}
