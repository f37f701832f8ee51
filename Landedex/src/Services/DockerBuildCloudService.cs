/*
 * Passes a Docker build cloud's worker lifecycle on to a host agent. Init must run first: it
 * stores the cloud configuration and turns its loosely typed settings into Docker settings.
 * ImageExists checks against those settings. Worker provisioning, decommissioning and job-start
 * calls go to the host agent events, keyed by a build cloud id. Cloud add, update and delete calls
 * send the stored configuration.
 */
namespace Landedex.Services
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Landedex.Entities;
    using Landedex.Models;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Build cloud that hands jobs to a container host agent through host agent events; the agent
    /// does the provisioning.
    /// </summary>
    public class DockerBuildCloudService : IBuildCloudService
    {
        private BuildCloudConfigurationModel cloudConfig;
        /// <summary>
        /// Typed settings built by Init; ImageExists reads its Images list, so calling it before
        /// Init dereferences null.
        /// </summary>
        private BuildCloudDockerSettings dockerSettings;
        private IHostAgentEvents hostAgentEvents;
        private ICacheService cache;

        public DockerBuildCloudService(IHostAgentEvents hostAgentEvents, ICacheService cache)
        {
            this.hostAgentEvents = hostAgentEvents;
            this.cache = cache;
        }

        public void Init(BuildCloudConfigurationModel cloudConfig)
        {
            this.cloudConfig = cloudConfig;

            // If the settings cannot be converted, the failure is traced and rethrown.
            try
            {
                // Serializing and then deserializing converts whatever object CloudSettings holds
                // into BuildCloudDockerSettings.
                var settingsJson = JsonUtility.Serialize(cloudConfig.Settings.CloudSettings, false);
                this.dockerSettings = JsonUtility.Deserialize<BuildCloudDockerSettings>(settingsJson);
            }
            catch (Exception ex)
            {
                Trace.TraceError("DockerBuildCloudService.Init: cannot read Docker settings: {0}", ex);
                throw;
            }
        }

        public bool ImageExists(string imageName)
        {
            // Image names are compared ignoring case, the same way GetAvailableImages treats
            // names.
            return this.dockerSettings.Images.Any(i => i.Name.Equals(imageName, StringComparison.OrdinalIgnoreCase));
        }

        public async Task ProvisionCloudWorker(BuildCloudJob cloudJob, CancellationToken cancellationToken)
        {
            Trace.TraceInformation("DockerBuildCloudService.ProvisionCloudWorker: workerId={0}, jobId={1}, buildCloudId={2}", cloudJob.WorkerId, cloudJob.JobId, cloudJob.BuildCloudId);

            // The request goes to the cloud named by cloudJob.BuildCloudId, not the one stored by
            // Init. For example, account "team", slug "web" and version "1.0.5" give the job name
            // "team/web/1.0.5".
            await hostAgentEvents.AssignJobToCloud(cloudJob.BuildCloudId,
                new HostAgentJobRequest
                {
                    WorkerId = cloudJob.WorkerId,
                    JobId = cloudJob.JobId,
                    JobTimeout = cloudJob.Account.BuildTimeoutMinutes,
                    JobName = $"{cloudJob.Account.Name}/{cloudJob.Project.Slug}/{cloudJob.Build.Version}",
                    ImageName = cloudJob.BuildWorkerImage.Name,
                });
        }

        public Task DecommissionCloudWorker(string workerId, string jobId, BuildCloudConfigurationModel buildCloud)
        {
            Trace.TraceInformation("DockerBuildCloudService.DecommissionCloudWorker: workerId={0}, jobId={1}, buildCloudId={2}", workerId, jobId, buildCloud.BuildCloudId);

            // Only the buildCloud argument and the constructor's dependencies are used, so this
            // method does not depend on Init.
            return hostAgentEvents.DecommissionWorker(buildCloud.BuildCloudId, workerId);
        }

        public Task WorkerJobStarted(BuildCloudJob cloudJob)
        {
            // cloudConfig is set only by Init, so this and the cloud event methods need Init to
            // have been called first.
            Trace.TraceInformation("DockerBuildCloudService.WorkerJobStarted [{0}]: workerId={1}, jobId={2}", cloudConfig.BuildCloudId, cloudJob.WorkerId, cloudJob.JobId);

            // The agent is addressed by the job's own BuildCloudId; the id from Init appears only
            // in the trace.
            return hostAgentEvents.WorkerJobStarted(cloudJob.BuildCloudId, cloudJob.WorkerId);
        }

        public Task OnCloudAdded()
        {
            Trace.TraceInformation("DockerBuildCloudService.OnCloudAdded [{0}]", cloudConfig.BuildCloudId);
            // Add, update and delete each pass the whole configuration stored by Init to the
            // agent, not just its id.
            return hostAgentEvents.AddCloud(cloudConfig);
        }

        public Task OnCloudUpdated(BuildCloudConfigurationModel originalConfig)
        {
            Trace.TraceInformation("DockerBuildCloudService.OnCloudUpdated [{0}]", cloudConfig.BuildCloudId);
            return hostAgentEvents.UpdateCloud(cloudConfig);
        }

        public async Task OnCloudDeleted()
        {
            Trace.TraceInformation("DockerBuildCloudService.OnCloudDeleted [{0}]", cloudConfig.BuildCloudId);
            await hostAgentEvents.DeleteCloud(cloudConfig);
        }
    }
}
