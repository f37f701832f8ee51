/*
 * Holds one name constant for a test logger used by the agent.
 */
namespace Landedex.BuildAgent.Infrastructure
{
    public class DotnetCoreTestLogger
    {
        public const string LandedexTestLogger = "Landedex.TestLogger";
    }
}
