/*
 * Request body that reports an artifact's file name and size.
 */
namespace Landedex.BuildAgent.Models
{
    public class UpdateArtifactRequest
    {
        public string FileName { get; set; }
        public long Size { get; set; }
    }
}
