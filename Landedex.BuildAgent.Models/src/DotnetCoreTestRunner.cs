namespace Landedex.BuildAgent.Models
{
    /// <summary>
    /// Test frameworks the agent can recognise, with Unknown as a fallback.
    /// </summary>
    public enum DotnetCoreTestRunner
    {
       MSTest,
       Xunit,
       NUnit,
       Unknown
    }
}
