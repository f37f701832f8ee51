/*
 * Manages Azure virtual machines for one build cloud, whose id and settings reach it only through
 * Configure. The delete call takes an interval as well as the attempt number.
 */
using Landedex.Models;
using System.Threading.Tasks;
using System.Threading;
using System.Security.Cryptography;

namespace Landedex.Services
{
    public interface IAzureVirtualMachinesService
    {
        void Configure(int buildCloudId, BuildCloudAzureSettings azureSettings);
        Task CreateVirtualMachine(string vmName, string workerId, string jobId, string imageName, string osType, string customVmSize, CancellationToken cancellationToken);
        Task DeleteVirtualMachine(string vmName, string jobId, int attempt, int interval);
    }
}
