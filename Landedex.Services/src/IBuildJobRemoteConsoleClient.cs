using Landedex.RemoteConsole;

namespace Landedex.Services
{
    /// <summary>
    /// The remote console client that hands a build job's console output to the build job events.
    /// </summary>
    public interface IBuildJobRemoteConsoleClient : IRemoteConsoleClient
    {
    }
}
