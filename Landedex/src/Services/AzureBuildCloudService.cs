/*
 * Maps build-cloud operations onto Azure virtual machines. Init must run first: it reads the Azure
 * settings from the cloud configuration and configures the VM service for this cloud id.
 * Provisioning creates a VM named "av-" plus the worker id, with an optional size taken from the
 * account's worker config. Decommissioning rebuilds the same name and deletes the VM, using
 * attempt and interval settings that fall back to defaults. The lifecycle hooks only write trace
 * messages.
 */
using Landedex.Entities;
using Landedex.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;

namespace Landedex.Services
{
	public class AzureBuildCloudService : IBuildCloudService, IAzureBuildCloudService
	{
		/// <summary>
		/// These defaults are used when the matching setting is missing, zero or negative.
		/// </summary>
		const int DEFAULT_VM_DELETION_ATTEMPTS = 3;
		const int DEFAULT_VM_DELETION_INTERVAL = 5;
		BuildCloudConfigurationModel cloudConfig;
		BuildCloudAzureSettings azureSettings;
		private ICacheService cache;
		private IAzureVirtualMachinesService azureService;
		private IApplicationSettings appSettings;
		private IQueueingService queueService;

		public AzureBuildCloudService(ICacheService cache,
			IAzureVirtualMachinesService azureService,
			IApplicationSettings appSettings,
			IQueueingService queueService)
		{
			this.cache = cache;
			this.azureService = azureService;
			this.queueService = queueService;
			this.appSettings = appSettings;
		}

		public void Init(BuildCloudConfigurationModel cloudConfig)
		{
			this.cloudConfig = cloudConfig;

			try
			{
				// The serialize-and-deserialize round trip converts the untyped CloudSettings into
				// BuildCloudAzureSettings; on failure the error is traced and rethrown, and the VM
				// service is left unconfigured.
				var settingsJson = JsonUtility.Serialize(cloudConfig.Settings.CloudSettings, false);
				this.azureSettings = JsonUtility.Deserialize<BuildCloudAzureSettings>(settingsJson);
			}
			catch (Exception ex)
			{
				Trace.TraceError("AzureBuildCloudService.Init: cannot read Azure settings: {0}", ex);
				throw;
			}

			azureService.Configure(cloudConfig.BuildCloudId, azureSettings);
		}

		public bool ImageExists(string imageName)
		{
			// Compares image names case-insensitively against the images listed in the settings
			// loaded by Init.
			var image = azureSettings.Images.Any(i => i.Name.Equals(imageName, StringComparison.OrdinalIgnoreCase));

			return image;
		}

		public Task ProvisionCloudWorker(BuildCloudJob cloudJob, CancellationToken cancellationToken)
		{
			Trace.TraceInformation("AzureBuildCloudService.ProvisionCloudWorker: workerId={0}, jobId={1}, buildCloudId={2}",
				cloudJob.WorkerId, cloudJob.JobId, cloudJob.BuildCloudId);

			// The name depends only on the worker id, so DecommissionCloudWorker can rebuild it;
			// worker "w1" maps to "av-w1".
			var vmName = "av-" + cloudJob.WorkerId;
			string vmSize = null;

			// Extract VM size from account's WorkerConfig
			var accountWorkerConfig = cloudJob.Account.WorkerConfig;
			if (!string.IsNullOrEmpty(accountWorkerConfig))
			{
				// For a config such as {"azure":{"vmSize":"X"}}, vmSize becomes "X"; a missing or
				// empty "azure" section leaves it null, and null is passed on unchanged.
				var workerConfig = JsonUtility.Deserialize<JObject>(accountWorkerConfig);
				var azureConfig = workerConfig["azure"];
				if (azureConfig != null && azureConfig.HasValues)
				{
					vmSize = azureConfig.Value<string>("vmSize");
				}
			}

			azureService.CreateVirtualMachine(
				vmName,
				cloudJob.WorkerId,
				cloudJob.JobId,
				cloudJob.BuildWorkerImage.Name,
				cloudJob.BuildWorkerImage.OsType,
				vmSize,
				cancellationToken);

			// The returned task is already complete and does not wait on any work started by
			// CreateVirtualMachine.
			return Task.CompletedTask;
		}

		public Task DecommissionCloudWorker(string workerId, string jobId, BuildCloudConfigurationModel buildCloud)
		{
			Trace.TraceInformation("AzureBuildCloudService.DecommissionCloudWorker: workerId={0}, jobId={1}, buildCloudId={2}",
				workerId, jobId, buildCloud.BuildCloudId);

			var vmName = "av-" + workerId;
			// The buildCloud argument is only logged; the settings come from Init. A
			// VmDeletionAttempts of 4 gives 4, while null or 0 gives 3.
			return DeleteVirtualMachine(vmName, jobId, azureSettings.VmDeletionAttempts.GetValueOrDefault() > 0 ? azureSettings.VmDeletionAttempts.Value : DEFAULT_VM_DELETION_ATTEMPTS);
		}

		public Task WorkerJobStarted(BuildCloudJob cloudJob)
		{
			Trace.TraceInformation("AzureBuildCloudService.WorkerJobStarted [{0}]: workerId={1}, jobId={2}",
				cloudConfig.BuildCloudId, cloudJob.WorkerId, cloudJob.JobId);

			return Task.CompletedTask;
		}

		public Task OnJobStarted(BuildJob job)
		{
			Trace.TraceInformation("AzureBuildCloudService.OnJobStarted [{0}]: jobId={1}", cloudConfig.BuildCloudId, job.JobId);

			return Task.FromResult(true);
		}

		public Task OnCloudAdded()
		{
			Trace.TraceInformation("AzureBuildCloudService.OnCloudAdded [{0}]", cloudConfig.BuildCloudId);

			return Task.FromResult(true);
		}

		public Task OnCloudUpdated(BuildCloudConfigurationModel originalConfig)
		{
			Trace.TraceInformation("AzureBuildCloudService.OnCloudUpdated [{0}]", cloudConfig.BuildCloudId);

			return Task.FromResult(true);
		}

		public Task OnCloudDeleted()
		{
			Trace.TraceInformation("AzureBuildCloudService.OnCloudDeleted [{0}]", cloudConfig.BuildCloudId);

			return Task.FromResult(true);
		}

		public Task DeleteVirtualMachine(string vmName, string jobId, int attempt)
		{
			// DecommissionCloudWorker passes the total number of attempts as attempt, and it is
			// forwarded unchanged.
			Trace.TraceInformation("AzureBuildCloudService.DeleteVirtualMachine [{0}]: vmName={1}, attempt={2}", cloudConfig.BuildCloudId, vmName, attempt);

			// An interval of null or 0 becomes 5, and a positive value is used as given.
			var deletionInterval = azureSettings.VmDeletionInterval.GetValueOrDefault() > 0 ? azureSettings.VmDeletionInterval.Value : DEFAULT_VM_DELETION_INTERVAL;
			return azureService.DeleteVirtualMachine(vmName, jobId, attempt, deletionInterval);
		}
	}
}
