/*
 * Pairs an event name with an untyped data object for the job log.
 */
namespace Landedex.BuildAgent.Models
{
    public class BuildJobLogEventModel
    {
        public string EventName { get; set; }
        public object EventData { get; set; }
    }
}
