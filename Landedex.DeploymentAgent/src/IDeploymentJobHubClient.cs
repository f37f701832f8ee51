/*
 * Lets the local API ask the server whether a named block should run.
 */
using System.Threading.Tasks;

namespace Landedex.DeploymentAgent
{
    public interface IDeploymentJobHubClient
    {
        Task<bool> RunOncePerDeployment(string jobId, string blockName);
    }
}
