/*
 * A stored schedule: the definition fields of the add and update requests, plus run and audit
 * timestamps.
 */
using System;

namespace Landedex.Models
{
    public class ScheduleModel
    {
        public int ScheduleId { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
        public string CrontabExpression { get; set; }
        public string ScheduleJobType { get; set; }
        public string ScheduleJobParametersJson { get; set; }
        /// <summary>
        /// The run times and Updated are nullable and stay null until set; only Created is
        /// non-nullable.
        /// </summary>
        public DateTimeOffset? LastRun { get; set; }
        public DateTimeOffset? NextRun { get; set; }
        public DateTimeOffset? Started { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
    }
}
