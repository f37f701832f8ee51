/*
 * Event payload that pairs a build identifier with a single build message model.
 */
namespace Landedex.Models
{
    public class BuildMessageAddedEventArgs
    {
        public int BuildId { get; set; }
        public BuildMessageModel Message { get; set; }
    }
}
