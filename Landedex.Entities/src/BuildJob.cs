/*
 * Represents one job within a build: its run options, the worker image and storage ids it used,
 * summary counts, and its compilation messages, test results, artifacts and deployments. The
 * counts are stored beside the collections, so they can be read without loading the child rows.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class BuildJob
    {
        /// <summary>
        /// JobId is at once the primary key and the foreign key to Job, so each Job has at most one
        /// BuildJob sharing its id.
        /// </summary>
        [Key, StringLength(128), ForeignKey("Job")]
        public string JobId { get; set; }

        public virtual Job Job { get; set; }

        public bool AllowFailure { get; set; }

        [ForeignKey("BuildWorkerImage")]
        public int? BuildWorkerImageId { get; set; }

        public virtual BuildWorkerImage BuildWorkerImage { get; set; }

        /// <summary>
        /// These are plain nullable ids with no navigation property, and no relationship is
        /// declared for them here.
        /// </summary>
        public int? BuildCloudId { get; set; }

        public int? ArtifactStorageId { get; set; }

        public int? BuildCacheId { get; set; }

        [ForeignKey("Build")]
        public int BuildId { get; set; }

        public virtual Build Build { get; set; }

        public virtual ICollection<BuildJobCompilationMessage> CompilationMessages { get; set; }

        public virtual ICollection<BuildJobTest> Tests { get; set; }

        public virtual ICollection<Artifact> Artifacts { get; set; }

        public virtual ICollection<Deployment> Deployments { get; set; }

        /// <summary>
        /// The totals are nullable, so a job may have no counts recorded. Nothing here keeps them
        /// equal to the collection sizes, so TestsPassed plus TestsFailed need not add up to
        /// TestsTotal.
        /// </summary>
        public int? CompilationMessagesTotal { get; set; }

        public int? CompilationMessagesError { get; set; }

        public int? CompilationMessagesWarning { get; set; }

        public int? TestsTotal { get; set; }

        public int? TestsPassed { get; set; }

        public int? TestsFailed { get; set; }

        public int? ArtifactsTotal { get; set; }

        public string ArtifactsStoragePath { get; set; }

        [StringLength(40)]
        public string WorkerId { get; set; }

        /// <summary>
        /// This record uses the same JobId as its key, so a job has at most one performance record.
        /// </summary>
        public virtual BuildJobPerformanceCounter PerformanceCounters { get; set; }

        /// <summary>
        /// These three collections start empty, so results can be added to a new job at once.
        /// </summary>
        public BuildJob()
        {
            this.CompilationMessages = new HashSet<BuildJobCompilationMessage>();
            this.Tests = new HashSet<BuildJobTest>();
            this.Artifacts = new HashSet<Artifact>();
        }
    }
}
