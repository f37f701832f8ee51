/*
 * Has the same validated fields as AddScheduleRequest plus ScheduleId, which is not Required and
 * reads as 0 if omitted.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class UpdateScheduleRequest
    {
        public int ScheduleId { get; set; }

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
