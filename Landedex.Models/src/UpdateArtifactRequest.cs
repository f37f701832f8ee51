/*
 * Carries a new file name and size for an artifact.
 */
namespace Landedex.Models
{
    public class UpdateArtifactRequest
    {
        public string FileName { get; set; }

        public long Size { get; set; }
    }
}
