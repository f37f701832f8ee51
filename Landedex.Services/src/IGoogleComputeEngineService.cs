/*
 * Manages worker VMs on Compute Engine. Configure takes a build cloud id and the GCE settings.
 * Creation can be cancelled through a token, and deletion takes an attempt number.
 */
using Landedex.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.Services;

public interface IGoogleComputeEngineService
{
    void Configure(int buildCloudId, BuildCloudGceSettings gceSettings);
    Task CreateVirtualMachine(string vmName, string workerId, string imageName, string customVmSize, CancellationToken cancellationToken);
    Task DeleteVirtualMachine(string vmName, int attempt);
}
