/*
 * Test outcome names as string constants, all lowercase except NotFound, which is spelled
 * "notFound".
 */
namespace Landedex.Models;

public class TestOutcome
{
    public const string Running = "running";
    public const string None = "none";
    public const string Passed = "passed";
    public const string Failed = "failed";
    public const string Ignored = "ignored";
    public const string Skipped = "skipped";
    public const string Inconclusive = "inconclusive";
    public const string NotFound = "notFound";
}
