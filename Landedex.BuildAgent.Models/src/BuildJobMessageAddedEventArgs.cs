/*
 * Event payload that links a job message to the job ID it belongs to.
 */
namespace Landedex.BuildAgent.Models
{
    public class BuildJobMessageAddedEventArgs
    {
        public string JobId { get; set; }
        public JobMessageModel Message { get; set; }
    }
}
