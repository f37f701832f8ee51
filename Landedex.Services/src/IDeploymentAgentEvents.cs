/*
 * Signals the start of a deployment run by an agent, given its context.
 */
using Landedex.Deploy;

namespace Landedex.Services;

public interface IDeploymentAgentEvents
{
    Task StartAgentDeployment(AgentDeploymentContext agentContext);
}
