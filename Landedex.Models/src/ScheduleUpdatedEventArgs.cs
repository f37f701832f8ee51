/*
 * Event data for a schedule change: the schedule id and a nullable start time.
 */
using System;

namespace Landedex.Models
{
    public class ScheduleUpdatedEventArgs
    {
        public int ScheduleId { get; set; }
        public DateTimeOffset? Started { get; set; }
    }
}
