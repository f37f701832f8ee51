/*
 * Event payload that pairs a deployment identifier with one deployment message model.
 */
namespace Landedex.Models
{
    public class DeploymentMessageAddedEventArgs
    {
        public int DeploymentId { get; set; }

        public DeploymentMessageModel Message { get; set; }
    }
}
