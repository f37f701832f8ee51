/*
 * Links one build job to the build cloud it runs on, along with its account, project and build. It
 * can also link an optional worker image, cache and artifact storage. Each link pairs an id column
 * with a virtual navigation property, and the ForeignKey attribute names the navigation that the
 * id fills. Nullable ids are the optional links. Non-nullable ids must hold a value.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class BuildCloudJob
    {
        [StringLength(40)]
        public string WorkerId { get; set; }

        [ForeignKey("BuildCloud")]
        public int BuildCloudId { get; set; }

        public virtual BuildCloud BuildCloud { get; set; }

        /// <summary>
        /// JobId is a string of up to 128 characters, so the related BuildJob is keyed by a string
        /// rather than an int.
        /// </summary>
        [StringLength(128)]
        [ForeignKey("BuildJob")]
        public string JobId { get; set; }

        public virtual BuildJob BuildJob { get; set; }

        [ForeignKey("Account")]
        public int AccountId { get; set; }

        public virtual Account Account { get; set; }

        [ForeignKey("Project")]
        public int ProjectId { get; set; }

        public virtual Project Project { get; set; }

        [ForeignKey("Build")]
        public int BuildId { get; set; }

        public virtual Build Build { get; set; }

        [ForeignKey("BuildWorkerImage")]
        public int? BuildWorkerImageId { get; set; }

        public virtual BuildWorkerImage BuildWorkerImage { get; set; }

        [ForeignKey("BuildCache")]
        public int? BuildCacheId { get; set; }

        public virtual BuildCache BuildCache { get; set; }

        [ForeignKey("ArtifactStorage")]
        public int? ArtifactStorageId { get; set; }

        public virtual ArtifactStorage ArtifactStorage { get; set; }

        [StringLength(128)]
        public string GroupName { get; set; }

        /// <summary>
        /// Unlike GroupName, which is capped at 128 characters, CloudOrGroupName has no length
        /// limit.
        /// </summary>
        public string CloudOrGroupName { get; set; }

        public int FailedStartsCount { get; set; }

        /// <summary>
        /// Created is non-nullable, so an unset value reads as DateTimeOffset.MinValue, while
        /// Updated stays null until assigned.
        /// </summary>
        public DateTimeOffset Created { get; set; }

        public DateTimeOffset? Updated { get; set; }
    }
}
