/*
 * A .NET test project together with its detected runner and logger name.
 */
namespace Landedex.BuildAgent.Models
{
    public class DotnetCoreTestProject : VsProject
    {
        public DotnetCoreTestRunner TestRunner { get; set; }
        public string TestLogger { get; set; }
    }
}
