/*
 * Status update for one deployment job, keyed by a string job identifier; Started and Finished
 * stay null until they are set.
 */
using System;

namespace Landedex.Models
{
    public class DeploymentJobStatusChangedEventArgs
    {
        public string JobId { get; set; }
        public string Status { get; set; }
        public DateTimeOffset? Started { get; set; }
        public DateTimeOffset? Finished { get; set; }
    }
}
