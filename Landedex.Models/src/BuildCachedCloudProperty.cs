/*
 * Names the cached properties of a build cloud, such as groups, worker counts, capacity, failures
 * and shutdown time.
 */
namespace Landedex.Models
{
    public enum BuildCachedCloudProperty
    {
        Groups,
        BusyWorkers,
        BuildJobsCount,
        WorkersCapacity,
        Disabled,
        PlannedShutdownTime,
        LastFailed,
        LastSeenOnline,
        FailureBackoffTimeSeconds

    }
}
