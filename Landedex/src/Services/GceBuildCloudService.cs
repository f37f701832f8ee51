/*
 * Adapts a Google Compute Engine build cloud to the build cloud interface by passing VM creation
 * and deletion to IGoogleComputeEngineService. Init must run before any other call: it converts
 * the generic cloud settings into typed GCE settings, configures the GCE service with them, and
 * stores the configuration that ImageExists and the lifecycle hooks read. Each worker maps to a VM
 * named "av-" plus the worker id, so provisioning and decommissioning address the same machine.
 * The job and cloud lifecycle hooks only log and return a completed task.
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

    public class GceBuildCloudService : IBuildCloudService, IGceBuildCloudService
    {
        private BuildCloudConfigurationModel cloudConfig;
        private BuildCloudGceSettings gceSettings;
        private ICacheService cache;
        private IGoogleComputeEngineService gceService;
        private IApplicationSettings appSettings;
        private IQueueingService queueService;

        public GceBuildCloudService(ICacheService cache, IGoogleComputeEngineService gceService, IApplicationSettings appSettings, IQueueingService queueService)
        {
            this.cache = cache;
            this.gceService = gceService;
            this.queueService = queueService;
            this.appSettings = appSettings;
        }

        public void Init(BuildCloudConfigurationModel cloudConfig)
        {
            this.cloudConfig = cloudConfig;

            try
            {
                // Serializing and then deserializing turns the untyped CloudSettings object into
                // BuildCloudGceSettings; a failure is logged and rethrown, leaving gceService
                // unconfigured.
                var settingsJson = JsonUtility.Serialize(cloudConfig.Settings.CloudSettings, false);
                this.gceSettings = JsonUtility.Deserialize<BuildCloudGceSettings>(settingsJson);
            }
            catch (Exception ex)
            {
                Trace.TraceError("GceBuildCloudService.Init: cannot read GCE settings: {0}", ex);
                throw;
            }

            // Configure runs only once the settings have been read.
            gceService.Configure(cloudConfig.BuildCloudId, this.gceSettings);
        }

        public bool ImageExists(string imageName)
        {
            // Matches names against the images listed in the GCE settings, ignoring case;
            // gceSettings is still null if Init has not run.
            return this.gceSettings.Images.Any(i => i.Name.Equals(imageName, StringComparison.OrdinalIgnoreCase));
        }

        public Task ProvisionCloudWorker(BuildCloudJob cloudJob, CancellationToken cancellationToken)
        {
            Trace.TraceInformation("GceBuildCloudService.ProvisionCloudWorker: workerId={0}, jobId={1}, buildCloudId={2}", cloudJob.WorkerId, cloudJob.JobId, cloudJob.BuildCloudId);

            // For worker id "abc" this gives "av-abc", the same name DecommissionCloudWorker
            // builds.
            var vmName = $"av-{cloudJob.WorkerId}";
            string vmSize = null;
            var account = cloudJob.Account;
            var workerConfig = account.WorkerConfig;

            // vmSize stays null unless WorkerConfig is a JSON object with a non-empty "gce"
            // section, and then it takes that section's "vmSize" string.
            if (!String.IsNullOrEmpty(workerConfig))
            {
                var workerJson = JsonUtility.Deserialize<JObject>(workerConfig);
                var gceWorker = workerJson["gce"];

                if (gceWorker != null && gceWorker.HasValues)
                {
                    vmSize = gceWorker.Value<string>("vmSize");
                }
            }

#pragma warning disable 4014
            gceService.CreateVirtualMachine(vmName, cloudJob.WorkerId, cloudJob.BuildWorkerImage.Name, vmSize,
                cancellationToken);
#pragma warning restore 4014

            return Task.CompletedTask;
        }

        public Task DecommissionCloudWorker(string workerId, string jobId, BuildCloudConfigurationModel buildCloud)
        {
            Trace.TraceInformation("GceBuildCloudService.DecommissionCloudWorker: workerId={0}, jobId={1}, buildCloudId={2}", workerId, jobId, buildCloud.BuildCloudId);
            var vmName = $"av-{workerId}";
            // Decommissioning always starts with attempt 1; the attempt number is passed through
            // to the GCE service.
            return DeleteVirtualMachine(vmName, 1);
        }

        public Task WorkerJobStarted(BuildCloudJob cloudJob)
        {
            Trace.TraceInformation("GceBuildCloudService.WorkerJobStarted [{0}]: workerId={1}, jobId={2}", cloudConfig.BuildCloudId, cloudJob.WorkerId, cloudJob.JobId);

            // ok, nothing to do here for GCE as we don't have workers on VMs to communicate
            return Task.CompletedTask;
        }

        public Task OnJobStarted(BuildJob job)
        {
            Trace.TraceInformation("GceBuildCloudService.OnJobStarted [{0}]: jobId={1}", cloudConfig.BuildCloudId, job.JobId);

            return Task.CompletedTask;
        }

        public Task OnCloudAdded()
        {
            Trace.TraceInformation("GceBuildCloudService.OnCloudAdded [{0}]", cloudConfig.BuildCloudId);
            // nothing for now
            return Task.CompletedTask;
        }

        public Task OnCloudUpdated(BuildCloudConfigurationModel originalConfig)
        {
            Trace.TraceInformation("GceBuildCloudService.OnCloudUpdated [{0}]", cloudConfig.BuildCloudId);

            // nothing for now
            return Task.CompletedTask;
        }

        public Task OnCloudDeleted()
        {
            Trace.TraceInformation("GceBuildCloudService.OnCloudDeleted [{0}]", cloudConfig.BuildCloudId);
            // nothing for now
            return Task.CompletedTask;
        }

        public Task DeleteVirtualMachine(string vmName, int attempt)
        {
            Trace.TraceInformation("GceBuildCloudService.DeleteVirtualMachine [{0}]: vmName={1}, attempt={2}", cloudConfig.BuildCloudId, vmName, attempt);
            // The attempt number is only logged here and forwarded to the GCE service; the log
            // line reads cloudConfig, so Init must have run.
            return this.gceService.DeleteVirtualMachine(vmName, attempt);
        }
    }
}
