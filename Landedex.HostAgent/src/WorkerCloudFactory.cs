/*
 * Maps a cloud type name to a new worker cloud object, one per call.
 */
using System;
using Landedex.HostAgent.HyperV;

namespace Landedex.HostAgent
{
    public class WorkerCloudFactory
    {
        public static IWorkerCloud CreateCloud(string cloudType)
        {
            if (cloudType.Equals("HyperV"))
                return new HyperVWorkerCloud();

            if (cloudType.Equals("Docker"))
                return new DockerWorkerCloud();

            if (cloudType.Equals("Process"))
                return new BuildAgentProcessWorkerCloud();

            // Matching is ordinal and case-sensitive, so "hyperv" ends here with an exception
            // naming the type. A null cloudType throws NullReferenceException instead.
            throw new Exception(string.Format("Invalid cloud type: {0}", cloudType));
        }
    }
}
