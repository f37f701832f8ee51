using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace Landedex.Entities
{
    /// <summary>
    /// Represents queued job in the system.
    /// </summary>
    public class AccountQueuedJob
    {
        #region Job

        /// <summary>
        /// The job id is the key, so a job is queued at most once; 128 characters, as in Job.
        /// </summary>
        [Key]
        [StringLength(128)]
        [ForeignKey("BuildJob")]
        public string JobId { get; set; }
        public virtual BuildJob BuildJob { get; set; }

        #endregion

        #region Account

        /// <summary>
        /// Account, project and build ids are all non-nullable, so every queued row carries all
        /// three.
        /// </summary>
        [ForeignKey("Account")]
        public int AccountId { get; set; }
        public virtual Account Account { get; set; }

        #endregion
        
        #region Project

        [ForeignKey("Project")]
        public int ProjectId { get; set; }
        public virtual Project Project { get; set; }

        #endregion

        #region Build

        [ForeignKey("Build")]
        public int BuildId { get; set; }
        public virtual Build Build { get; set; }

        #endregion

        #region Configuration

        /// <summary>
        /// Maximum number of simultaneously running jobs for the same project
        /// </summary>
        public int? MaxJobsPerProject { get; set; }
        /// <summary>
        /// Build priority for queued jobs from two or more accounts
        /// </summary>
        public int? BuildPriority { get; set; }
        /// <summary>
        /// Maximum number of jobs in the same group allowed to run simultaneously
        /// </summary>
        public int? MaxJobsPerGroup { get; set; }

        #endregion

        #region Resources

        /// <summary>
        /// Name of the build cloud to be used. Overrides account/project/environment setting.
        /// </summary>
        public string CloudOverride { get; set; }
        /// <summary>
        /// Name of the backup build cloud to be used. Overrides account/project/environment setting.
        /// </summary>
        public string BackupCloudOverride { get; set; }

        /// <summary>
        /// Name of the build cache to be used. Overrides account/project/environment setting.
        /// </summary>
        public string CacheOverride { get; set; }

        /// <summary>
        /// Name of the build environment image to be used. Overrides account/project/environment setting.
        /// </summary>
        public string ImageOverride { get; set; }

        /// <summary>
        /// Name of the artifact storage to be used. Overrides account/project/environment setting.
        /// </summary>
        public string ArtifactStorageOverride { get; set; }

        #endregion

        /// <summary>
        /// Date then the job was created
        /// </summary>
        public DateTimeOffset Created { get; set; }
    }
}
