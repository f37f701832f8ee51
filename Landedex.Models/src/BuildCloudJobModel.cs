/*
 * A build job on a build cloud: account and project, build number and version, status text, a
 * privacy flag and timestamps.
 */
using System;

namespace Landedex.Models
{
    public class BuildCloudJobModel
    {
        public string JobId { get; set; }
        public string AccountName { get; set; }
        public string ProjectSlug { get; set; }
        public int BuildId { get; set; }
        public string BuildVersion { get; set; }
        public string JobStatus { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
        public bool IsPrivate { get; set; }
    }
}
