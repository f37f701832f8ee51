/*
 * Delegates worker lifecycle for a host-agent-managed build cloud to IHostAgentEvents and keeps no
 * state of its own beyond the settings. Init stores the cloud configuration and binds the
 * settings. ImageExists checks the image names in those settings. Provisioning, decommissioning,
 * job-start and cloud add, update and delete calls are each forwarded to the host agent as a
 * single call whose task is returned or awaited.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Utilities;

namespace Landedex.Services
{
    public class ParallelsBuildCloudService : IBuildCloudService
    {
        // Private variables =========================
        private BuildCloudConfigurationModel cloudConfig;
        /// <summary>
        /// Null until Init succeeds; only ImageExists reads it.
        /// </summary>
        private BuildCloudParallelsSettings parallelsSettings;
        private IHostAgentEvents hostAgentEvents;
        private ICacheService cache;

        // Constructor ================================

        public ParallelsBuildCloudService(IHostAgentEvents hostAgentEvents, ICacheService cache)
        {
            this.hostAgentEvents = hostAgentEvents;
            this.cache = cache;
        }

        // Public methods =================================

        public void Init(BuildCloudConfigurationModel cloudConfig)
        {
            // Settings are bound via a JSON round trip; a failure is traced and rethrown.
            this.cloudConfig = cloudConfig;
            
            try
            {
                var cloudSettingsJson = JsonUtility.Serialize(cloudConfig.Settings.CloudSettings, false);
                parallelsSettings = JsonUtility.Deserialize<BuildCloudParallelsSettings>(cloudSettingsJson);
            }
            catch (Exception ex)
            {
                Trace.TraceError("ParallelsBuildCloudService.Init: cannot read Parallels settings: {0}", ex);
                throw;
            }
        }

        public bool ImageExists(string imageName)
        {
            // Case-insensitive match on each listed image's Name; no match, or an empty list,
            // gives false.
            return parallelsSettings.Images.List.Any(i => i.Name.Equals(imageName, StringComparison.OrdinalIgnoreCase));
        }

        public async Task ProvisionCloudWorker(BuildCloudJob cloudJob, CancellationToken cancellationToken)
        {
            Trace.TraceInformation("ParallelsBuildCloudService.ProvisionCloudWorker: workerId={0}, jobId={1}, buildCloudId={2}",
                cloudJob.WorkerId,
                cloudJob.JobId,
                cloudJob.BuildCloudId);

            // JobName joins account name, project slug and build version with slashes, e.g.
            // "team", "web" and "1.0.3" give "team/web/1.0.3". JobTimeout carries the account's
            // timeout in minutes.
            await hostAgentEvents.AssignJobToCloud(cloudJob.BuildCloudId, new HostAgentJobRequest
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
            Trace.TraceInformation("ParallelsBuildCloudService.DecommissionCloudWorker: workerId={0}, jobId={1}, buildCloudId={2}",
                workerId,
                jobId,
                buildCloud.BuildCloudId);

            // Uses the id of the configuration passed in, not the one stored by Init.
            return hostAgentEvents.DecommissionWorker(buildCloud.BuildCloudId, workerId);
        }

        public Task WorkerJobStarted(BuildCloudJob cloudJob)
        {
            Trace.TraceInformation("ParallelsBuildCloudService.WorkerJobStarted [{0}]: workerId={1}, jobId={2}",
                cloudConfig.BuildCloudId,
                cloudJob.WorkerId,
                cloudJob.JobId);

            // The host agent is addressed by the job's own cloud id; the stored id is used only in
            // the trace.
            return hostAgentEvents.WorkerJobStarted(cloudJob.BuildCloudId, cloudJob.WorkerId);
        }

        public Task OnCloudAdded()
        {
            Trace.TraceInformation("ParallelsBuildCloudService.OnCloudAdded [{0}]", cloudConfig.BuildCloudId);
            
            // The configuration sent is the one stored by Init.
            return hostAgentEvents.AddCloud(cloudConfig);
        }

        public Task OnCloudUpdated(BuildCloudConfigurationModel originalConfig)
        {
            Trace.TraceInformation("ParallelsBuildCloudService.OnCloudUpdated [{0}]", cloudConfig.BuildCloudId);

            // Sends the current configuration stored by Init; originalConfig is not passed on.
            return hostAgentEvents.UpdateCloud(cloudConfig);
        }

        public async Task OnCloudDeleted()
        {
            Trace.TraceInformation("ParallelsBuildCloudService.OnCloudDeleted [{0}]", cloudConfig.BuildCloudId);

            await hostAgentEvents.DeleteCloud(cloudConfig);
        }
    }
}
