/*
 * States of the process worker, persisted by member name in the registry.
 */
namespace Landedex.HostAgent.BuildAgentProcess
{
    public enum WorkerStatus
    {
        Create,
        Ready,
        Reserved,
        StartingJob,
        Busy,
        Recreate,
        Maintenance,
        Off
    }
}
