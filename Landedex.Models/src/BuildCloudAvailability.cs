/*
 * Worker counts for one build cloud; BusyWorkers is nullable and may be absent, while
 * AvailableWorkers always holds a value.
 */
namespace Landedex.Models
{
    public class BuildCloudAvailability
    {
        public int BuildCloudId { get; set; }
        public int AvailableWorkers { get; set; }
        public int? BusyWorkers { get; set; }
    }
}
