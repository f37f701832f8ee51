/*
 * HyperV worker states: the process list plus Creating after Create.
 */
namespace Landedex.HostAgent.HyperV
{
    public enum WorkerStatus
    {
        Create,
        Creating,
        Ready,
        Reserved,
        StartingJob,
        Busy,
        Recreate,
        Maintenance,
        Off
    }
}
