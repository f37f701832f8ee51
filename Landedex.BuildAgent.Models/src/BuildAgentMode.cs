/*
 * Names the environment kinds a build agent can run under.
 */
namespace Landedex.BuildAgent.Models
{
    public enum BuildAgentMode
    {
        Azure,
        HyperV,
        Parallels,
        GCE,
        Process,
        Docker,
        AmazonEC2,
        VMware
    }
}
