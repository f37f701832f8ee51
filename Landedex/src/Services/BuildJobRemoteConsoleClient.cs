/*
 * Passes remote console writes for a job straight to the build job events service, returning its
 * task without awaiting or changing it.
 */
using Landedex.RemoteConsole;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public class BuildJobRemoteConsoleClient : IBuildJobRemoteConsoleClient, IRemoteConsoleClient
    {
        private IBuildJobEvents buildJobEvents;

        public BuildJobRemoteConsoleClient(IBuildJobEvents buildJobEvents)
        {
            this.buildJobEvents = buildJobEvents;
        }

        public Task ConsoleWrite(string jobId, JobWriteConsoleEventArgs args)
        {
            return buildJobEvents.BuildJobConsoleWrite(jobId, args);
        }
    }
}
