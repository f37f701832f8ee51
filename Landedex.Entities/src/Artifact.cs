/*
 * Describes one file produced by a build job, with its name, type, optional size, deletion flags
 * and any NuGet packages tied to it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class Artifact
    {
        public int ArtifactId { get; set; }

        /// <summary>
        /// The 128-character limit matches BuildJob.JobId, the key this value refers to.
        /// </summary>
        [ForeignKey("BuildJob"), StringLength(128)]
        public string BuildJobId { get; set; }

        public virtual BuildJob BuildJob { get; set; }

        public virtual ICollection<NuGetPackage> NuGetPackages { get; set; }

        [StringLength(255)]
        public string FileName { get; set; }

        public string Name { get; set; }

        public string Type { get; set; }

        /// <summary>
        /// Nullable, so an artifact can be recorded without a known byte count.
        /// </summary>
        public long? Size { get; set; }

        /// <summary>
        /// IsDeleted and IsProcessedDeleted are separate flags, and this class does not keep them
        /// in step.
        /// </summary>
        public bool IsDeleted { get; set; }
        public bool IsProcessedDeleted { get; set; }

        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
    }
}
