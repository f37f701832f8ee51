/*
 * Event payload that pairs a project identifier with the build model that was added.
 */
namespace Landedex.Models
{
    public class BuildAddedEventArgs
    {
        public int ProjectId { get; set; }

        public BuildModel Build { get; set; }
    }
}
