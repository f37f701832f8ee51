/*
 * Persists a named artifact storage owned by an account. It may be tied to one build environment,
 * and its provider settings are kept in a separate one-to-one ArtifactStorageSettings row.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class ArtifactStorage
    {
        public int ArtifactStorageId { get; set; }

        #region Account

        public int AccountId { get; set; }
        public virtual Account Account { get; set; }
        #endregion

        [StringLength(100)]
        public string Name { get; set; }

        #region BuildEnvironment

        /// <summary>
        /// Nullable, so a storage may exist with no build environment; the attribute pairs this
        /// column with the BuildEnvironment navigation below.
        /// </summary>
        [ForeignKey("BuildEnvironment")]
        public int? BuildEnvironmentId { get; set; }
        public virtual BuildEnvironment BuildEnvironment { get; set; }
        #endregion

        [StringLength(100)]
        public string StorageType { get; set; }

        public virtual ArtifactStorageSettings Settings { get; set; }

        public bool IsDeleted { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
    }
}
