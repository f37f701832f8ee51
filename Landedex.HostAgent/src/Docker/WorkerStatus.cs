/*
 * The same eight states as the process worker, declared for this namespace.
 */
namespace Landedex.HostAgent.Docker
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
