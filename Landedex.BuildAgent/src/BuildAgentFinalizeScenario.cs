/*
 * Three finalize outcomes for a build agent run, numbered 0 to 2.
 */
namespace Landedex.BuildAgent
{
    public enum BuildAgentFinalizeScenario
    {
        Success,
        Error,
        ErrorSaveCache
    }
}
