/*
 * One deployment job: identifier, name, message count, status and timestamps.
 */
using System;

namespace Landedex.Models
{
    public class DeploymentJobModel
    {
        public string JobId { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// A plain int, unlike BuildJobModel's nullable counts, so an unset value reads as 0.
        /// </summary>
        public int MessagesCount { get; set; }

        public string Status { get; set; }

        public DateTimeOffset? Started { get; set; }

        public DateTimeOffset? Finished { get; set; }

        public DateTimeOffset Created { get; set; }
        
        public DateTimeOffset? Updated { get; set; }
    }
}
