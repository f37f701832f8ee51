/*
 * Seven agent modes, numbered 0 to 6, read through IApplicationSettings.Mode.
 */
namespace Landedex.BuildAgent
{
    public enum BuildAgentMode
    {
        Azure,
        HyperV,
        GCE,
        Process,
        Docker,
        AmazonEC2,
        Cloud
    }
}
