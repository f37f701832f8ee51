/*
 * Holds one queued build job for an account. It carries the job, account, project and build ids,
 * optional per-project and per-group job limits and a priority, the job's group names, cloud,
 * backup cloud, cache, image and artifact storage overrides, and a creation time.
 */
using System;

namespace Landedex.Models.Builds
{
    public class AccountQueuedJobModel
    {
        public string JobId { get; set; }
        public int AccountId { get; set; }
        public int ProjectId { get; set; }
        public int BuildId { get; set; }
        public int? MaxJobsPerProject { get; set; }
        public int? BuildPriority { get; set; }
        public string GroupName { get; set; }
        public string RequiresGroupName { get; set; }
        public int? MaxJobsPerGroup { get; set; }
        public string CloudOverride { get; set; }
        public string BackupCloudOverride { get; set; }
        public string CacheOverride { get; set; }
        public string ImageOverride { get; set; }
        public string ArtifactStorageOverride { get; set; }
        public DateTimeOffset Created { get; set; }
    }
}
