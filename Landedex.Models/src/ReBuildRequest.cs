/*
 * Identifies a build to run again, with a flag for ReRunIncomplete.
 */
namespace Landedex.Models;

public class ReBuildRequest
{
    public int BuildId { get; set; }

    public bool ReRunIncomplete { get; set; }
}
