/*
 * Persists a named schedule of an account: whether it is active, its crontab expression, and a job
 * type with JSON parameters. It also keeps the last and next run times and a correlation id.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class Schedule
    {
        public int ScheduleId { get; set; }
        #region Account

        public int AccountId { get; set; }
        public virtual Account Account { get; set; }
        #endregion

        /// <summary>
        /// The name is required and capped at 100 characters.
        /// </summary>
        [Required]
        [StringLength(100)]
        public string Name { get; set; }

        #region Schedule

        public bool IsActive { get; set; }
        public string CrontabExpression { get; set; }

        #region Job

        public string ScheduleJobType { get; set; }
        public string ScheduleJobParametersJson { get; set; }

        #endregion

        #region Execution info

        /// <summary>
        /// Both nullable; null means no run time has been recorded.
        /// </summary>
        public DateTimeOffset? LastRun { get; set; }
        public DateTimeOffset? NextRun { get; set; }
        #endregion

        #endregion

        public string CorrelationId { get; set; }

        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
    }
}
