/*
 * Carries only an integer total, with no artifact details at all.
 */
namespace Landedex.Models;

public class BuildJobArtifactsModel
{
    public int Total { get; set; }
}
