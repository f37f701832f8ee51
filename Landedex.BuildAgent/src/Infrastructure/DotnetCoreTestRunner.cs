/*
 * Four test runner kinds, numbered 0 to 3, with Unknown last.
 */
namespace Landedex.BuildAgent.Infrastructure
{
    public enum DotnetCoreTestRunner
    {
        MSTest,
        Xunit,
        NUnit,
        Unknown
    }
}
