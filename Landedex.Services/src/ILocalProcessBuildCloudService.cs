/*
 * Removes the build resources left behind for a job, found by job id.
 */
using System.Threading.Tasks;

namespace Landedex.Services;

public interface ILocalProcessBuildCloudService
{
    Task CleanupBuildResources(string jobId);
}
