/*
 * Compact build status: identifier, status string, and optional start and finish times.
 */
using System;

namespace Landedex.Models
{
    public class BuildStatusModel
    {
        public int BuildId { get; set; }

        public string Status { get; set; }

        public DateTimeOffset? Started { get; set; }
        public DateTimeOffset? Finished { get; set; }
    }
}
