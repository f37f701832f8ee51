/*
 * Adapts a Hyper-V build cloud to the build cloud interface by sending job, worker and cloud
 * events to host agents through IHostAgentEvents. Init parses the cloud settings into typed
 * Hyper-V settings and must precede ImageExists and the hooks that read cloudConfig. Provisioning
 * builds a HostAgentJobRequest from the job, the account's worker config and the build quotas.
 * System-wide quota defaults are set first, and account overrides are applied on top of them.
 */
namespace Landedex.Services
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using Landedex.Entities;
    using Landedex.Models;
    using Newtonsoft.Json.Linq;
    using Utilities;

    public class HyperVBuildCloudService : IBuildCloudService
    {
        private BuildCloudConfigurationModel cloudConfig;
        private BuildCloudHyperVSettings hypervSettings;
        private IHostAgentEvents hostAgentEvents;
        private ICacheService cache;
        private ISystemSettingsService systemSettings;

        public HyperVBuildCloudService(IHostAgentEvents hostAgentEvents, ICacheService cache, ISystemSettingsService systemSettings)
        {
            this.hostAgentEvents = hostAgentEvents;
            this.cache = cache;
            this.systemSettings = systemSettings;
        }

        public void Init(BuildCloudConfigurationModel cloudConfig)
        {
            this.cloudConfig = cloudConfig;

            try
            {
                // The JSON round trip converts the untyped CloudSettings into
                // BuildCloudHyperVSettings; errors are logged and rethrown so that Init fails.
                var settingsJson = JsonUtility.Serialize(cloudConfig.Settings.CloudSettings, false);
                this.hypervSettings = JsonUtility.Deserialize<BuildCloudHyperVSettings>(settingsJson);
            }
            catch (Exception ex)
            {
                Trace.TraceError("HyperVBuildCloudService.Init: cannot read Hyper-V settings: {0}", ex);
                throw;
            }
        }

        public bool ImageExists(string imageName)
        {
            // The name match ignores case; hypervSettings is null until Init succeeds.
            return this.hypervSettings.Images.List.Any(i => i.Name.Equals(imageName, StringComparison.OrdinalIgnoreCase));
        }

        public async Task ProvisionCloudWorker(BuildCloudJob cloudJob, CancellationToken cancellationToken)
        {
            Trace.TraceInformation("HyperVBuildCloudService.ProvisionCloudWorker: workerId={0}, jobId={1}, buildCloudId={2}", cloudJob.WorkerId, cloudJob.JobId, cloudJob.BuildCloudId);

            var account = cloudJob.Account;
            string workerConfig = null;
            var config = account.WorkerConfig;

            // A value starting with "{" is read as JSON, and only the workerConfig string from its
            // "hyperv" section is used. Any other non-empty value is passed through whole, and an
            // empty value leaves workerConfig null.
            if (!String.IsNullOrEmpty(config))
            {
                if (config.StartsWith("{"))
                {
                    var workerJson = JsonUtility.Deserialize<JObject>(config);
                    var hypervWorker = workerJson["hyperv"];

                    if (hypervWorker != null && hypervWorker.HasValues)
                    {
                        workerConfig = hypervWorker.Value<string>("workerConfig");
                    }
                }
                else
                {
                    workerConfig = config;
                }
            }

            // For account "team", project slug "web" and build version "1.0.5", JobName becomes
            // "team/web/1.0.5"; JobTimeout comes from the account's BuildTimeoutMinutes.
            var jobRequest = new HostAgentJobRequest
            {
                WorkerId = cloudJob.WorkerId,
                JobId = cloudJob.JobId,
                JobTimeout = account.BuildTimeoutMinutes,
                JobName = $"{account.Name}/{cloudJob.Project.Slug}/{cloudJob.Build.Version}",
                ImageName = cloudJob.BuildWorkerImage.Name,
                WorkerConfig = workerConfig
            };

            var quotasSettings = systemSettings.GetBuildQuotasSettings();
            // Unset system quotas become 0 through GetValueOrDefault.
            jobRequest.MaxDiskSizeMb = quotasSettings.MaxDiskSizeMb.GetValueOrDefault();
            jobRequest.MaxIncomingTrafficMb = quotasSettings.MaxIncomingTrafficMb.GetValueOrDefault();
            jobRequest.MaxOutgoingTrafficMb = quotasSettings.MaxOutgoingTrafficMb.GetValueOrDefault();

            var quotasJson = account.BuildQuotas;

            if (!String.IsNullOrEmpty(quotasJson))
            {
                // Entries are split on commas or semicolons and then on "=", so
                // "MaxDiskSizeMb=2048; MaxOutgoingTrafficMb=100" overrides those two system
                // defaults.
                var pairs = quotasJson.Split(new[] { ',', ';' }).Select(p => p.Trim().Split('='));

                foreach (var pair in pairs)
                {
                    // The lookup is by exact, case-sensitive public property name, and unknown
                    // names are skipped. A value that Int32.Parse cannot read throws before the
                    // job is assigned.
                    var prop = typeof(HostAgentJobRequest).GetProperty(pair[0]);

                    if (prop != null)
                    {
                        prop.SetValue(jobRequest, Int32.Parse(pair[1]));
                    }
                }
            }

            // Runs only after the request is complete, so the host agent receives the overridden
            // quotas.
            await hostAgentEvents.AssignJobToCloud(cloudJob.BuildCloudId, jobRequest);
        }

        public Task DecommissionCloudWorker(string workerId, string jobId, BuildCloudConfigurationModel buildCloud)
        {
            Trace.TraceInformation("HyperVBuildCloudService.DecommissionCloudWorker: workerId={0}, jobId={1}, buildCloudId={2}", workerId, jobId, buildCloud.BuildCloudId);

            // Uses the BuildCloudId of the configuration passed in rather than the one given to
            // Init.
            return hostAgentEvents.DecommissionWorker(buildCloud.BuildCloudId, workerId);
        }

        public Task WorkerJobStarted(BuildCloudJob cloudJob)
        {
            Trace.TraceInformation("HyperVBuildCloudService.WorkerJobStarted [{0}]: workerId={1}, jobId={2}", cloudConfig.BuildCloudId, cloudJob.WorkerId, cloudJob.JobId);

            return hostAgentEvents.WorkerJobStarted(cloudJob.BuildCloudId, cloudJob.WorkerId);
        }

        public Task OnCloudAdded()
        {
            Trace.TraceInformation("HyperVBuildCloudService.OnCloudAdded [{0}]", cloudConfig.BuildCloudId);
            return hostAgentEvents.AddCloud(cloudConfig);
        }

        public Task OnCloudUpdated(BuildCloudConfigurationModel originalConfig)
        {
            Trace.TraceInformation("HyperVBuildCloudService.OnCloudUpdated [{0}]", cloudConfig.BuildCloudId);
            // The original configuration is not used; only the current cloudConfig is sent.
            return hostAgentEvents.UpdateCloud(cloudConfig);
        }

        public async Task OnCloudDeleted()
        {
            Trace.TraceInformation("HyperVBuildCloudService.OnCloudDeleted [{0}]", cloudConfig.BuildCloudId);
            await hostAgentEvents.DeleteCloud(cloudConfig);
        }
    }
}
