/*
 * Pairs a job identifier with the artifact that was added to it.
 */
namespace Landedex.Models
{
    public class BuildJobArtifactAddedEventArgs
    {
        public string JobId { get; set; }
        public ArtifactModel Artifact { get; set; }
    }
}
