/*
 * Stores one log entry of a job: its category, message, details and creation time. JobId is capped
 * at 128 characters to match Job.JobId.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class JobMessage
    {
        public int JobMessageId { get; set; }

        #region Job

        [ForeignKey("Job")]
        [StringLength(128)]
        public string JobId { get; set; }
        public virtual Job Job { get; set; }

        #endregion

        public string Category { get; set; }
        public string Message { get; set; }
        public string Details { get; set; }
        
        public DateTimeOffset Created { get; set; }
    }
}
