/*
 * Single-method contract that deletes one deployment entity asynchronously.
 */
using System.Threading.Tasks;
using Landedex.Entities;

namespace Landedex.Services
{
    public interface IDeploymentDeletionService
    {
        Task DeleteDeployment(Deployment deployment);
    }
}
