/*
 * Forwards worker and cloud lifecycle calls to the host agent through IHostAgentEvents, building
 * the same job request as the Parallels build cloud. Init stores the configuration, which the
 * trace lines and cloud events read, so it must run before them. It also binds the process
 * settings and ignores any binding failure. Every image name is accepted, and each operation
 * returns the host agent's task without further work here.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Utilities;

namespace Landedex.Services
{
    public class ProcessBuildCloudService : IBuildCloudService
    {
        // Private variables =========================
        private BuildCloudConfigurationModel cloudConfig;
        private BuildCloudProcessSettings processSettings;
        private IHostAgentEvents hostAgentEvents;
        private ICacheService cache;

        // Constructor ================================

        public ProcessBuildCloudService(IHostAgentEvents hostAgentEvents, ICacheService cache)
        {
            this.hostAgentEvents = hostAgentEvents;
            this.cache = cache;
        }

        // Public methods =================================

        public void Init(BuildCloudConfigurationModel cloudConfig)
        {
            this.cloudConfig = cloudConfig;
            
            try
            {
                var cloudSettingsJson = JsonUtility.Serialize(cloudConfig.Settings.CloudSettings, false);
                processSettings = JsonUtility.Deserialize<BuildCloudProcessSettings>(cloudSettingsJson);
            }
            catch { }
        }

        /// <summary>
        /// There is no image list to check, so any image name is accepted.
        /// </summary>
        public bool ImageExists(string imageName)
        {
            return true;
        }

        /// <summary>
        /// Returns the host agent task directly, so the caller awaits the assignment itself.
        /// </summary>
        public Task ProvisionCloudWorker(BuildCloudJob cloudJob, CancellationToken cancellationToken)
        {
            Trace.TraceInformation("ProcessBuildCloudService.ProvisionCloudWorker: workerId={0}, jobId={1}, buildCloudId={2}",
                cloudJob.WorkerId,
                cloudJob.JobId,
                cloudJob.BuildCloudId);

            // JobName is account name, project slug and build version joined by slashes, e.g.
            // "team/web/1.0.3"; JobTimeout is the account timeout in minutes.
            return hostAgentEvents.AssignJobToCloud(cloudJob.BuildCloudId, new HostAgentJobRequest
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
            Trace.TraceInformation("ProcessBuildCloudService.DecommissionCloudWorker: workerId={0}, jobId={1}, buildCloudId={2}",
                workerId,
                jobId,
                buildCloud.BuildCloudId);

            // Targets the cloud id of the configuration passed in, not the one stored by Init.
            return hostAgentEvents.DecommissionWorker(buildCloud.BuildCloudId, workerId);
        }

        public Task WorkerJobStarted(BuildCloudJob cloudJob)
        {
            Trace.TraceInformation("ProcessBuildCloudService.WorkerJobStarted [{0}]: workerId={1}, jobId={2}",
                cloudConfig.BuildCloudId,
                cloudJob.WorkerId,
                cloudJob.JobId);

            // The job's own cloud id selects the host agent; the stored id only appears in the
            // trace.
            return hostAgentEvents.WorkerJobStarted(cloudJob.BuildCloudId, cloudJob.WorkerId);
        }

        public Task OnCloudAdded()
        {
            Trace.TraceInformation("ProcessBuildCloudService.OnCloudAdded [{0}]", cloudConfig.BuildCloudId);

            // Add, update and delete all send the configuration stored by Init; the update hook
            // ignores originalConfig.
            return hostAgentEvents.AddCloud(cloudConfig);
        }

        public Task OnCloudUpdated(BuildCloudConfigurationModel originalConfig)
        {
            Trace.TraceInformation("ProcessBuildCloudService.OnCloudUpdated [{0}]", cloudConfig.BuildCloudId);

            return hostAgentEvents.UpdateCloud(cloudConfig);
        }

        public async Task OnCloudDeleted()
        {
            Trace.TraceInformation("ProcessBuildCloudService.OnCloudDeleted [{0}]", cloudConfig.BuildCloudId);

            await hostAgentEvents.DeleteCloud(cloudConfig);
        }
    }
}
