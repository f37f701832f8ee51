/*
 * Reports a job's new status, its OS type, and the time each stage began or ended.
 */
using System;

namespace Landedex.Models
{
    public class BuildJobStatusChangedEventArgs
    {
        public string JobId { get; set; }

        public string Status { get; set; }

        public string OsType { get; set; }

        /// <summary>
        /// Each timestamp is nullable, so a stage not yet reached stays null.
        /// </summary>
        public DateTimeOffset? Started { get; set; }
        public DateTimeOffset? ProvisioningStarted { get; set; }
        public DateTimeOffset? BuildStarted { get; set; }
        public DateTimeOffset? Finished { get; set; }
    }
}
