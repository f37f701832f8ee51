/*
 * Status update for a whole deployment, keyed by an int identifier; Started and Finished are
 * nullable and may be unset.
 */
using System;

namespace Landedex.Models
{
    public class DeploymentStatusChangedEventArgs
    {
        public int DeploymentId { get; set; }

        public string Status { get; set; }

        public DateTimeOffset? Started { get; set; }

        public DateTimeOffset? Finished { get; set; }
    }
}
