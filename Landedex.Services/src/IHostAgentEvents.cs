/*
 * Sends host agents events about jobs, workers and build clouds. These cover assigning a job to a
 * cloud, a job finishing, a worker starting a job or being decommissioned, and a cloud being
 * added, updated or deleted.
 */
using Landedex.Models;
using System.Threading.Tasks;

namespace Landedex.Services;

public interface IHostAgentEvents
{
    Task AssignJobToCloud(int buildCloudId, HostAgentJobRequest job);
    Task JobFinished(string jobId);
    Task WorkerJobStarted(int buildCloudId, string workerId);
    Task DecommissionWorker(int buildCloudId, string workerId);
    Task AddCloud(BuildCloudConfigurationModel cloud);
    Task UpdateCloud(BuildCloudConfigurationModel cloud);
    Task DeleteCloud(BuildCloudConfigurationModel cloud);
}
