/*
 * Deletes an Amazon EC2 virtual machine by name and passes an attempt number with the request.
 */
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public interface IAmazonEC2BuildCloudService
    {
        Task DeleteVirtualMachine(string vmName, int attempt);
    }
}
