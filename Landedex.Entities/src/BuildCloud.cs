/*
 * Persists a build cloud owned by an account: its worker capacity and host token, failure-tracking
 * counters, start timeouts and retries, and the names of its fallback clouds, artifact storage and
 * build cache. Groups and jobs hang off it as collections. Cloud-specific settings live in a
 * separate BuildCloudSettings row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class BuildCloud
    {
        /// <summary>
        /// Both collections start empty rather than null, so groups or jobs can be added to a new
        /// cloud before it is saved.
        /// </summary>
        public BuildCloud()
        {
            Groups = new HashSet<BuildCloudGroup>();
            BuildJobs = new HashSet<BuildCloudJob>();
        }

        public int BuildCloudId { get; set; }

        #region Account

        public int AccountId { get; set; }
        public virtual Account Account { get; set; }

        #endregion

        [StringLength(100)]
        public string Name { get; set; }

        #region BuildEnvironment

        [ForeignKey("BuildEnvironment")]
        public int? BuildEnvironmentId { get; set; }
        public virtual BuildEnvironment BuildEnvironment { get; set; }

        #endregion

        public virtual ICollection<BuildCloudGroup> Groups { get; set; }

        public virtual ICollection<BuildCloudJob> BuildJobs { get; set; }

        #region Host

        [StringLength(50)]
        public string GroupDistributionStrategy { get; set; }

        [StringLength(100)]
        public string HostAuthorizationToken { get; set; }

        /// <summary>
        /// Always has a value, 0 on a new object, while BusyWorkers below is nullable and can hold
        /// no value at all.
        /// </summary>
        public int WorkersCapacity { get; set; }
        public bool Disabled { get; set; }
        public int? BusyWorkers { get; set; }
        
        #region Failure detection

        public int FailedStartsCount { get; set; }
        public DateTimeOffset? LastFailed { get; set; }
        public DateTimeOffset? LastSeenOnline { get; set; }

        #endregion

        #endregion

        #region Virtual Machines host

        [StringLength(100)]
        public string CloudType { get; set; }
        public virtual BuildCloudSettings Settings { get; set; }

        #endregion

        #region Fallback property

        /// <summary>
        /// Fallback clouds, the artifact storage and the build cache are referenced by name strings
        /// with no foreign key. The database therefore does not check that a row with that name
        /// exists, and renaming that row leaves these values unchanged.
        /// </summary>
        public string ProvisionFallbackCloudName { get; set; }

        #endregion

        #region Timeouts and retries properties

        public int? JobStartTimeoutSeconds { get; set; }
        public int? JobStartAttempts { get; set; }
        public string JobStartFailureFallbackCloudName { get; set; }

        public int? FailureAttempts { get; set; }
        public int? FailureBackoffTimeSeconds { get; set; }

        public DateTimeOffset? PlannedShutdownTime { get; set; }

        #endregion

        #region Other build services

        public string ArtifactStorageName { get; set; }
        public string BuildCacheName { get; set; }

        #endregion        

        public bool IsDeleted { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
    }
}
