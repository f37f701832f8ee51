/*
 * Runs build workers as local Docker containers. Init must run first, because every other member
 * reads the cloud configuration or the Docker settings it stores. ProvisionCloudWorker creates the
 * build's bin folder, loads the worker job context and resolves Docker image names from the
 * settings. It then passes all of this to DockerWorker, together with the build service's run and
 * complete callbacks. DecommissionCloudWorker deletes the container in the background and then
 * queues a delayed cleanup message. CleanupBuildResources removes Docker build resources and the
 * bin folder, but only for a build that has completed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Landedex.BuildWorkers.AgentProcess;
using Landedex.BuildWorkers.Docker;
using Landedex.Entities;
using Landedex.Models;
using Landedex.RemoteConsole;
using Landedex.Utilities;
using Microsoft.Extensions.Logging;

namespace Landedex.Services
{
    /// <summary>
    /// Each instance serves the one build cloud passed to Init; fields set there are read by every
    /// later call.
    /// </summary>
    public class LocalDockerBuildCloudService : IBuildCloudService, ILocalDockerBuildCloudService
    {
        // Private variables =========================
        private BuildCloudConfigurationModel cloudConfig;
        /// <summary>
        /// Null until Init binds it; ImageExists and ProvisionCloudWorker dereference it.
        /// </summary>
        private BuildCloudLocalDockerSettings dockerSettings;
        private ILogger<LocalDockerBuildCloudService> _logger;
        private ICacheService cache;
        private IApplicationSettings appSettings;
        private ISystemSettingsService systemSettings;
        private IBuildService buildService;
        private IBuildJobService buildJobService;
        private IBuildJobRemoteConsoleClient remoteConsoleClient;
        private IQueueingService queueService;

        // Constructor ================================

        public LocalDockerBuildCloudService(ILogger<LocalDockerBuildCloudService> logger,
            ICacheService cache,
            IApplicationSettings appSettings,
            ISystemSettingsService systemSettings,
            IBuildService buildService,
            IBuildJobService buildJobService,
            IBuildJobRemoteConsoleClient remoteConsoleClient,
            IQueueingService queueService)
        {
            _logger = logger;
            this.cache = cache;
            this.appSettings = appSettings;
            this.systemSettings = systemSettings;
            this.buildService = buildService;
            this.buildJobService = buildJobService;
            this.remoteConsoleClient = remoteConsoleClient;
            this.queueService = queueService;
        }

        // Public methods =================================

        public void Init(BuildCloudConfigurationModel cloudConfig)
        {
            this.cloudConfig = cloudConfig;

            // Settings arrive as a loosely typed object, so they are round-tripped through JSON to
            // bind them to the Docker settings type. Any failure is traced and rethrown.
            try
            {
                var cloudSettingsJson = JsonUtility.Serialize(cloudConfig.Settings.CloudSettings, false);
                dockerSettings = JsonUtility.Deserialize<BuildCloudLocalDockerSettings>(cloudSettingsJson);
            }
            catch (Exception ex)
            {
                Trace.TraceError("LocalDockerBuildCloudService.Init: cannot read Docker settings: {0}", ex);
                throw;
            }
        }

        /// <summary>
        /// Compares against each configured entry's Name, not its DockerImageName, ignoring case,
        /// so "Windows" matches an entry named "windows"; an empty image list gives false.
        /// </summary>
        public bool ImageExists(string imageName)
        {
            return dockerSettings.Images.Any(i => i.Name.Equals(imageName, StringComparison.OrdinalIgnoreCase));
        }

        public async Task ProvisionCloudWorker(BuildCloudJob cloudJob, CancellationToken cancellationToken)
        {
            Trace.TraceInformation("LocalDockerBuildCloudService.ProvisionCloudWorker: workerId={0}, jobId={1}, buildCloudId={2}",
                cloudJob.WorkerId,
                cloudJob.JobId,
                cloudJob.BuildCloudId);

            // The per-build bin folder is made before anything can fail later, so it can outlive a
            // failed provisioning until CleanupBuildResources deletes it.
            var buildBinPath = ProcessWorker.CreateBuildBinFolder(_logger, cloudJob.BuildId);

            BuildJobContextModel jobModel = await buildService.GetBuildWorkerJob(cloudJob.WorkerId);

            // First throws InvalidOperationException when no configured name matches the job's
            // image, which is the same match ImageExists tests.
            var workerImage = dockerSettings.Images.First(i => i.Name.Equals(cloudJob.BuildWorkerImage.Name, StringComparison.OrdinalIgnoreCase)).DockerImageName;
            // The fallbacks are looked up by the literal names "windows" and "linux"; a missing
            // entry yields null, which is passed on as is.
            var fallbackWindowsImage = dockerSettings.Images.FirstOrDefault(i => i.Name.Equals("windows", StringComparison.OrdinalIgnoreCase))?.DockerImageName;
            var fallbackLinuxImage = dockerSettings.Images.FirstOrDefault(i => i.Name.Equals("linux", StringComparison.OrdinalIgnoreCase))?.DockerImageName;

            // The console is tied to this job and uses the same token, so cancelling provisioning
            // also cancels it. RunWorkerJob and CompleteWorkerJob, passed below as method groups,
            // let DockerWorker call back into the build service.
            var remoteConsole = new JobRemoteConsole(cloudJob.JobId, remoteConsoleClient, cancellationToken);

            // No URL is passed for a local worker, so DockerWorker makes it from the HTTP port
            // setting. That setting must be an integer, or int.Parse throws before anything is
            // provisioned.
            await DockerWorker.Provision(
                cloudJob.BuildCloudId,
                cloudJob.WorkerId,
                cloudJob.JobId,
                jobModel,
                workerImage,
                fallbackWindowsImage,
                fallbackLinuxImage,
                remoteConsole,
                landedexUrl: null,
                int.Parse(appSettings.GetSetting("System.HttpPort")),
                dockerSettings.General.CustomDockerArgs,
                buildBinPath,
                buildService.RunWorkerJob,
                buildService.CompleteWorkerJob,
                cancellationToken);
        }

        /// <summary>
        /// Returns an already completed task at once, so the caller never waits for the container
        /// to be deleted or for the cleanup message to be sent.
        /// </summary>
        public Task DecommissionCloudWorker(string workerId, string jobId, BuildCloudConfigurationModel buildCloud)
        {
            Trace.TraceInformation("LocalDockerBuildCloudService.DecommissionCloudWorker: workerId={0}, jobId={1}, buildCloudId={2}",
                workerId,
                jobId,
                buildCloud.BuildCloudId);

            // The lambda returns a Task, so StartNew yields a nested task, and neither task is
            // awaited here.
            Task.Factory.StartNew(() =>
            {
                // A plain ContinueWith runs after DeleteContainer finishes, whether it succeeded,
                // faulted or was cancelled, so cleanup is queued in every case.
                return DockerWorker.DeleteContainer(workerId).ContinueWith(t =>
                {
                    var buildManagerQueueName = appSettings.GetSetting("Messaging.BuildManagerQueueName");

                    // The message asks the build manager to clean up this job's resources and is
                    // scheduled five seconds from now, e.g. 12:00:00 UTC gives 12:00:05.
                    queueService.SendMessageAsync(buildManagerQueueName, false, null, new Dictionary<string, object>
                    {
                        { "Operation", "CleanupLocalDockerBuildResources" },
                        { "BuildCloudId", cloudConfig.BuildCloudId },
                        { "JobId", jobId }
                    }, scheduledEnqueueTimeUtc: DateTime.UtcNow.AddSeconds(5));
                });
            });

            return Task.CompletedTask;
        }

        /// <summary>
        /// Only traces; it still needs Init to have run, because it reads cloudConfig.
        /// </summary>
        public Task WorkerJobStarted(BuildCloudJob cloudJob)
        {
            Trace.TraceInformation("LocalDockerBuildCloudService.WorkerJobStarted [{0}]: workerId={1}, jobId={2}",
                cloudConfig.BuildCloudId,
                cloudJob.WorkerId,
                cloudJob.JobId);

            return Task.CompletedTask;
        }

        public Task OnJobStarted(BuildJob job)
        {
            Trace.TraceInformation("LocalDockerBuildCloudService.OnJobStarted [{0}]: jobId={1}",
                cloudConfig.BuildCloudId,
                job.JobId);

            return Task.CompletedTask;
        }

        /// <summary>
        /// The cloud lifecycle hooks take no Docker action and only trace the cloud id.
        /// </summary>
        public Task OnCloudAdded()
        {
            Trace.TraceInformation("LocalDockerBuildCloudService.OnCloudAdded [{0}]", cloudConfig.BuildCloudId);

            return Task.CompletedTask;
        }

        public Task OnCloudUpdated(BuildCloudConfigurationModel originalConfig)
        {
            Trace.TraceInformation("LocalDockerBuildCloudService.OnCloudUpdated [{0}]", cloudConfig.BuildCloudId);

            return Task.CompletedTask;
        }

        public Task OnCloudDeleted()
        {
            Trace.TraceInformation("LocalDockerBuildCloudService.OnCloudDeleted [{0}]", cloudConfig.BuildCloudId);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Looks up the job and acts only when its build has reached a completed status; for a
        /// build still in progress it does nothing.
        /// </summary>
        public async Task CleanupBuildResources(string jobId)
        {
            Trace.TraceInformation("LocalDockerBuildCloudService.CleanupBuildResources [{0}]", jobId);

            try
            {
                var job = buildJobService.GetJob(jobId);

                if (BuildStatus.IsCompleted(job.Build.Status))
                {
                    var buildId = job.BuildId;

                    Trace.TraceInformation("LocalDockerBuildCloudService.CleanupBuildResources [{0}] - build {1} completed",
                        jobId,
                        buildId);

                    // Docker resources for the build are removed before its bin folder.
                    await DockerWorker.CleanupBuildResources(buildId);
                    await ProcessWorker.DeleteBuildBinFolder(_logger, buildId);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a failed job lookup, is traced with its message only and
                // swallowed, so callers never see cleanup errors.
                Trace.TraceWarning("LocalDockerBuildCloudService.CleanupBuildResources [{0}] Error cleaning up: {1}", jobId, ex.Message);
            }
        }
    }
}
