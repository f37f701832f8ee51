using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.HostAgent
{
    /// <summary>
    /// Drives the docker CLI of this host; needs Docker installed on the host agent's machine.
    /// </summary>
    public static class DockerUtility
    {
        /// <summary>
        /// Runs a detached container of the image with sourcePath mounted at targetPath, the
        /// variables set and appCmd as its command; returns the container id.
        /// </summary>
        public static async Task<string> StartContainer(string imageName, string sourcePath, string targetPath, Dictionary<string, string> envvars, string appCmd)
        {
            var args = string.Format("run -d -v \"{0}:{1}\"", sourcePath, targetPath)
                + string.Concat(envvars.Select(v => string.Format(" -e \"{0}={1}\"", v.Key, v.Value)))
                + " " + imageName + " " + appCmd;

            var output = await ExternalProgram.Run("docker", args, CancellationToken.None);
            return output.Trim();
        }

        /// <summary>
        /// Stops and removes the container.
        /// </summary>
        public static Task DeleteContainer(string containerId)
        {
            return ExternalProgram.Run("docker", "rm -f " + containerId, CancellationToken.None);
        }
    }
}
