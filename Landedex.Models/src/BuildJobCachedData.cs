/*
 * Pairs a project identifier with a build identifier and nothing more.
 */
namespace Landedex.Models;

public class BuildJobCachedData
{
    public int ProjectId { get; set; }

    public int BuildId { get; set; }
}
