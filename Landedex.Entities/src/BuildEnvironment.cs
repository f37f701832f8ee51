/*
 * Describes an account's named build environment: the cloud type, region, VM size and disk size
 * that builds use, plus minute and custom-image quotas, a status and a soft-delete flag. Clouds,
 * artifact storages, caches and worker images attach through four collections. The constructor
 * fills these with empty HashSets, so children can be added to a new environment without null
 * checks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Landedex.Entities
{
    public class BuildEnvironment
    {

        public int BuildEnvironmentId { get; set; }


        public int AccountId { get; set; }

        public virtual Account Account { get; set; }

        [StringLength(100)]
        [Required]
        public string Name { get; set; }

        [Required]
        public string CloudType { get; set; }

        [Required]
        public string CloudRegion { get; set; }

        [Required]
        public string VmSize { get; set; }

        public int DiskSize { get; set; }

        public virtual ICollection<BuildCloud> BuildClouds { get; set; }
        public virtual ICollection<ArtifactStorage> ArtifactStorages { get; set; }
        public virtual ICollection<BuildCache> BuildCaches { get; set; }
        public virtual ICollection<BuildWorkerImage> BuildWorkerImages { get; set; }

        /// <summary>
        /// The minutes left are BuildMinutesTotal minus BuildMinutesUsed; for example, 1000 total
        /// and 250 used leaves 750.
        /// </summary>
        public int BuildMinutesTotal { get; set; }
        public int BuildMinutesUsed { get; set; }

        public int CustomImagesTotal { get; set; }

        [Required]
        public string Status { get; set; }

        /// <summary>
        /// IsDeleted marks a row as removed while it stays stored.
        /// </summary>
        public bool IsDeleted { get; set; }

        public DateTimeOffset Created { get; set; }

        public DateTimeOffset? Updated { get; set; }

        public BuildEnvironment()
        {
            BuildClouds = new HashSet<BuildCloud>();
            ArtifactStorages = new HashSet<ArtifactStorage>();
            BuildCaches = new HashSet<BuildCache>();
            BuildWorkerImages = new HashSet<BuildWorkerImage>();
        }
    }
}
