/*
 * Event payload that pairs a deployment job's string identifier with one job message.
 */
namespace Landedex.Models
{
    public class DeploymentJobMessageAddedEventArgs
    {
        public string JobId { get; set; }
        public JobMessageModel Message { get; set; }
    }
}
