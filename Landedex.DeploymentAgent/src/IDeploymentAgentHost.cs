/*
 * Contract for starting the agent, implemented by DeploymentAgentHost.
 */
namespace Landedex.DeploymentAgent
{
    public interface IDeploymentAgentHost
    {
        void Start();
    }
}
