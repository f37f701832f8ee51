/*
 * Adapts the build-cloud interface to an EC2 virtual-machine service. Init turns the cloud's
 * generic settings into typed EC2 settings and passes them to that service. After that,
 * provisioning and decommissioning a worker become create and delete calls on the service. The
 * machine name is built from the worker id the same way in both directions, so both calls address
 * the same machine. The lifecycle hooks only write trace lines.
 */
using Landedex.Entities;
using Landedex.Models;
using System.Diagnostics;
using static Landedex.Models.BuildCloudAmazonEC2Settings;

namespace Landedex.Services
{
    public class AmazonEC2BuildCloudService : IBuildCloudService, IAmazonEC2BuildCloudService
    {
        private BuildCloudConfigurationModel cloudConfig;
        private BuildCloudAmazonEC2Settings awsSettings;
        private ICacheService cache;
        private IAmazonEC2VirtualMachinesService awsService;
        private IApplicationSettings appSettings;
        private IQueueingService queueService;

        public AmazonEC2BuildCloudService(ICacheService cache, IAmazonEC2VirtualMachinesService awsService, IApplicationSettings appSettings, IQueueingService queueService)
        {
            this.cache = cache;
            this.awsService = awsService;
            this.queueService = queueService;
            this.appSettings = appSettings;
        }
        
        /// <summary>
        /// Must run before any other member, because ImageExists reads awsSettings and every trace
        /// call reads cloudConfig. The settings are round-tripped through JSON, so whatever object
        /// CloudSettings holds is mapped by property name onto BuildCloudAmazonEC2Settings.
        /// </summary>
        public void Init(BuildCloudConfigurationModel cloudConfig)
        {
            this.cloudConfig = cloudConfig;
            // A settings parse failure is traced and rethrown, so Configure is never called with
            // null settings.
            try
            {
                var settingsJson = JsonUtility.Serialize(cloudConfig.Settings.CloudSettings);
                this.awsSettings = JsonUtility.Deserialize<BuildCloudAmazonEC2Settings>(settingsJson);
            }
            catch (Exception ex)
            {
                Trace.TraceError("AmazonEC2BuildCloudService.Init [{0}]: failed to read cloud settings: {1}", cloudConfig.BuildCloudId, ex);
                throw;
            }
            awsService.Configure(cloudConfig.BuildCloudId, this.awsSettings);
        }

        /// <summary>
        /// Names are compared ignoring case, so "Ubuntu" and "ubuntu" count as the same image. An
        /// empty image list gives false.
        /// </summary>
        public bool ImageExists(string imageName)
        {
            return awsSettings.Images.Any(i => i.Name.Equals(imageName, StringComparison.OrdinalIgnoreCase));
        }
        
        /// <summary>
        /// The machine name is the worker id with a prefix, e.g. worker id "w1" gives "av-w1", and
        /// the image is picked by the job's worker image name. An already completed task is
        /// returned once CreateVirtualMachine returns.
        /// </summary>
        public Task ProvisionCloudWorker(BuildCloudJob cloudJob, CancellationToken cancellationToken)
        {
            Trace.TraceInformation("AmazonEC2BuildCloudService.ProvisionCloudWorker: workerId={0}, jobId={1}, buildCloudId={2}", cloudJob.WorkerId, cloudJob.JobId, cloudJob.BuildCloudId);

            var vmName = "av-" + cloudJob.WorkerId;
            awsService.CreateVirtualMachine(vmName, cloudJob.WorkerId, cloudJob.BuildWorkerImage.Name, cancellationToken);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Rebuilds the same name ProvisionCloudWorker used, so the two prefixes must stay in step.
        /// The buildCloud argument is used only for tracing. Deletion starts as attempt 1.
        /// </summary>
        public Task DecommissionCloudWorker(string workerId, string jobId, BuildCloudConfigurationModel buildCloud)
        {
            Trace.TraceInformation("AmazonEC2BuildCloudService.DecommissionCloudWorker: workerId={0}, jobId={1}, buildCloudId={2}", workerId, jobId, buildCloud.BuildCloudId);

            var vmName = "av-" + workerId;
            return DeleteVirtualMachine(vmName, attempt: 1);
        }
            
        /// <summary>
        /// This hook and the cloud hooks below only trace and return completed tasks. They read
        /// cloudConfig, so they also depend on Init having run.
        /// </summary>
        public Task WorkerJobStarted(BuildCloudJob cloudJob)
        {
            Trace.TraceInformation("AmazonEC2BuildCloudService.WorkerJobStarted [{0}]: workerId={1}, jobId={2}", cloudConfig.BuildCloudId, cloudJob.WorkerId, cloudJob.JobId);

            return Task.CompletedTask;
        }

        public Task OnJobStarted(BuildJob job)
        {
            Trace.TraceInformation("AmazonEC2BuildCloudService.OnJobStarted [{0}]: jobId={1}", cloudConfig.BuildCloudId, job.JobId);
            return Task.FromResult(true);
        }


        public Task OnCloudAdded()
        {
            Trace.TraceInformation("AmazonEC2BuildCloudService.OnCloudAdded [{0}]", cloudConfig.BuildCloudId);
            return Task.FromResult(true);
        }

        public Task OnCloudUpdated(BuildCloudConfigurationModel originalConfig)
        {
            Trace.TraceInformation("AmazonEC2BuildCloudService.OnCloudUpdated [{0}]", cloudConfig.BuildCloudId);
            return Task.FromResult(true);
        }

        public Task OnCloudDeleted()
        {
            Trace.TraceInformation("AmazonEC2BuildCloudService.OnCloudDeleted [{0}]", cloudConfig.BuildCloudId);
            return Task.FromResult(true);
        }

        /// <summary>
        /// The attempt number is passed to the EC2 service unchanged, together with the machine
        /// name.
        /// </summary>
        public Task DeleteVirtualMachine(string vmName, int attempt)
        {
            Trace.TraceInformation("AmazonEC2BuildCloudService.DeleteVirtualMachine [{0}]: vmName={1}, attempt={2}", cloudConfig.BuildCloudId, vmName, attempt);
            return awsService.DeleteVirtualMachine(vmName, attempt);
        }
    }
}
