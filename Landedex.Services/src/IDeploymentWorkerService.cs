/*
 * Runs a deployment for the job with the given id.
 */
namespace Landedex.Services;

public interface IDeploymentWorkerService
{
    Task Deploy(string jobId);
}
