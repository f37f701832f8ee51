using System.Threading.Tasks;

namespace Landedex.RemoteConsole
{
    /// <summary>
    /// Sends one batch of console commands of a job to its viewers.
    /// </summary>
    public interface IRemoteConsoleClient
    {
        Task ConsoleWrite(string jobId, JobWriteConsoleEventArgs args);
    }
}
