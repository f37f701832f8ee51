using Landedex.HostAgent.BuildAgentProcess;
using Landedex.Models;

namespace Landedex.HostAgent
{
    /// <summary>
    /// "Process" cloud: WorkersCapacity workers on this machine, each starting a build agent
    /// process for the job it receives.
    /// </summary>
    public class BuildAgentProcessWorkerCloud : WorkerCloudBase<Worker>, IWorkerCloud
    {
        public BuildCloudProcessSettings ProcessSettings { get; private set; }

        public void Configure(BuildCloudConfigurationModel config)
        {
            Configuration = config;
            ProcessSettings = GetCloudSettings<BuildCloudProcessSettings>(config) ?? new BuildCloudProcessSettings();
        }

        protected override Worker CreateWorker(int index)
        {
            return new Worker(this, GetWorkerName(Configuration, index));
        }
    }
}
