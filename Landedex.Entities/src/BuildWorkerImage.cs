/*
 * Describes an image that build workers run on, either system-wide or tied to an account and
 * optionally to a build environment.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class BuildWorkerImage
    {
        public int BuildWorkerImageId { get; set; }

        /// <summary>
        /// AccountId is nullable, so an image may have no owning account, and IsSystem flags system
        /// images separately.
        /// </summary>
        [ForeignKey("Account")]
        public int? AccountId { get; set; }

        public virtual Account Account { get; set; }

        [StringLength(50)]
        public string Name { get; set; }

        [ForeignKey("BuildEnvironment")]
        public int? BuildEnvironmentId { get; set; }
        public virtual BuildEnvironment BuildEnvironment { get; set; }

        public int DisplayOrder { get; set; }

        public string BuildCloudName { get; set; }

        public string OsType { get; set; }

        public bool IsSystem { get; set; }

        public string Status { get; set; }

        public bool IsDeleted { get; set; }

        /// <summary>
        /// Created is nullable here, unlike the non-nullable Created on the job and environment
        /// entities.
        /// </summary>
        public DateTimeOffset? Created { get; set; }

        public DateTimeOffset? Updated { get; set; }
    }
}
