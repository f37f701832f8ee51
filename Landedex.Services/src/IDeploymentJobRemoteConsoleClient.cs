using Landedex.RemoteConsole;

namespace Landedex.Services
{
    /// <summary>
    /// The remote console client that hands a deployment job's console output to the deployment
    /// job events.
    /// </summary>
    public interface IDeploymentJobRemoteConsoleClient : IRemoteConsoleClient
    {
    }
}
