/*
 * Relays a deployment job's remote console writes to the deployment job events service, which
 * receives the job id and console arguments unchanged.
 */
using Landedex.RemoteConsole;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public class DeploymentJobRemoteConsoleClient : IDeploymentJobRemoteConsoleClient, IRemoteConsoleClient
    {
        IDeploymentJobEvents deploymentJobEvents;

        public DeploymentJobRemoteConsoleClient(IDeploymentJobEvents deploymentJobEvents)
        {
            this.deploymentJobEvents = deploymentJobEvents;
        }

        public Task ConsoleWrite(string jobId, JobWriteConsoleEventArgs args)
        {
            // The task is returned as is, so callers await the event write itself.
            return deploymentJobEvents.DeploymentJobConsoleWrite(jobId, args);
        }
    }
}
