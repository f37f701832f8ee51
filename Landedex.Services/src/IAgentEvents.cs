/*
 * Contract for starting an agent deployment asynchronously from a deployment context.
 */
using System.Threading.Tasks;
using Landedex.Deploy;

namespace Landedex.Services
{
    public interface IAgentEvents
    {
        Task StartAgentDeployment(AgentDeploymentContext agentContext);
    }
}
