/*
 * Input for creating a schedule; the Required attributes make data-annotation validation reject a
 * missing name, crontab expression or job type.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class AddScheduleRequest
    {
        [Required]
        public string Name { get; set; }

        [Required]
        public string CrontabExpression { get; set; }

        public bool IsActive { get; set; }

        [Required]
        public string ScheduleJobType { get; set; }

        public string ScheduleJobParametersJson { get; set; }
    }
}
