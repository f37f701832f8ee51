/*
 * Contract for a build cloud backend: set up by Init with a cloud configuration, told when the
 * cloud is added, updated or deleted, and asked to provision and decommission job workers.
 */
using Landedex.Models;
using Landedex.Entities;

namespace Landedex.Services;

public interface IBuildCloudService
{
    void Init(BuildCloudConfigurationModel cloudConfig);
    bool ImageExists(string imageName);
    Task OnCloudAdded();
    Task OnCloudUpdated(BuildCloudConfigurationModel originalConfig);
    Task OnCloudDeleted();
    Task ProvisionCloudWorker(BuildCloudJob cloudJob, CancellationToken cancellationToken);
    Task DecommissionCloudWorker(string workerId, string jobId, BuildCloudConfigurationModel buildCloud);
    Task WorkerJobStarted(BuildCloudJob cloudJob);
}
