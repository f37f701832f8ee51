/*
 * Holds the name of the test logger the agent passes to dotnet test.
 */
namespace Landedex.BuildAgent.Models
{
    public class DotnetCoreTestLogger
    {
        public const string LandedexTestLogger = "Landedex.TestLogger";
    }
}
