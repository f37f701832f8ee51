/*
 * Record of a job placed on a build cloud worker, linking by id the worker, the cloud, the cloud's
 * account, and the job's account, project and build.
 */
using System;

namespace Landedex.Models
{
    public class BuildCloudJobNewModel
    {
        public string WorkerId { get; set; }
        public int BuildCloudId { get; set; }
        public int BuildCloudAccountId { get; set; }
        public string JobId { get; set; }
        public int AccountId { get; set; }
        public int ProjectId { get; set; }
        public int BuildId { get; set; }
        /// <summary>
        /// These ids are nullable, so a job can have no worker image, build cache or artifact
        /// storage.
        /// </summary>
        public int? BuildWorkerImageId { get; set; }
        public int? BuildCacheId { get; set; }
        public int? ArtifactStorageId { get; set; }
        public string JobName { get; set; }
        public string GroupName { get; set; }
        public int FailedStartsCount { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
    }
}
