/*
 * Holds one categorized message attached to a whole build rather than to a single job, with
 * optional details and a creation time.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class BuildMessage
    {
        public int BuildMessageId { get; set; }

        [ForeignKey("Build")]
        public int BuildId { get; set; }

        public virtual Build Build { get; set; }

        public string Category { get; set; }

        public string Message { get; set; }

        public string Details { get; set; }

        public DateTimeOffset Created { get; set; }
    }
}
