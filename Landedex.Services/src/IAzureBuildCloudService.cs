/*
 * Deletes an Azure virtual machine by name, job id and attempt number.
 */
using Landedex.Entities;
using Landedex.Repositories;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public interface IAzureBuildCloudService
    {
        Task DeleteVirtualMachine(string vmName, string jobId, int attempt);
    }
}
