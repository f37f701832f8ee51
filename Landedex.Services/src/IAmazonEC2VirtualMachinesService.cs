/*
 * Manages EC2 virtual machines for one build cloud. Configure takes the cloud id and AWS settings,
 * which the create and delete calls have no parameters for. Machines are created and deleted by
 * name.
 */
using Landedex.Models;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public interface IAmazonEC2VirtualMachinesService
    {
        void Configure(int buildCloudId, BuildCloudAmazonEC2Settings awsSettings);
        Task CreateVirtualMachine(string vmName, string workerId, string imageName, CancellationToken cancellationToken);
        Task DeleteVirtualMachine(string vmName, int attempt);
    }
}
