/*
 * Runs each build worker as a local agent process on this machine. Init binds the settings that
 * ProvisionCloudWorker reads for the agent directory, builds directory and folder-retention flag.
 * Provisioning creates the build's bin folder and starts an agent that reaches this server over
 * localhost on the configured HTTP port. It records the agent's process id in a static map keyed
 * by cloud id and then worker id. DecommissionCloudWorker and OnCloudDeleted take ids out of that
 * map to stop processes, and decommissioning also queues a delayed cleanup message.
 * CleanupBuildResources deletes the bin folder once the build has completed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Landedex.BuildWorkers.Docker;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Utilities;
using Microsoft.Extensions.Logging;
using Landedex.BuildWorkers.AgentProcess;

namespace Landedex.Services
{
    public class LocalProcessBuildCloudService : IBuildCloudService, ILocalProcessBuildCloudService
    {
        public const string LANDEDEX_BUILD_AGENT_CORE_EXEC_WIN = "landedex-build-agent.exe";
        public const string LANDEDEX_BUILD_AGENT_CORE_EXEC_LINUX = "landedex-build-agent";
        public const string LANDEDEX_BUILD_AGENT_CORE_LIB = "landedex-build-agent.dll";
        public const string BUILD_BIN_VOLUME_NAME_TEMPLATE = "av-build-{0}";


        /// <summary>
        /// Maps cloud id to a map of worker id to process id. It is static, so every instance in
        /// the process shares it, and a cloud's workers stay findable from another instance created
        /// for the same cloud id.
        /// </summary>
        private static ConcurrentDictionary<int, ConcurrentDictionary<string, int>> _cloudWorkers = new ConcurrentDictionary<int, ConcurrentDictionary<string, int>>();
        // Private variables =========================

        private BuildCloudConfigurationModel cloudConfig;
        /// <summary>
        /// Stays null if binding in Init throws; ProvisionCloudWorker then fails inside its try
        /// block when it reads General.
        /// </summary>
        private BuildCloudLocalProcessSettings cloudSettings;
        private ILogger<LocalProcessBuildCloudService> _logger;
        private ICacheService cache;
        private ISystemSettingsService systemSettings;
        private IApplicationSettings appSettings;
        private IBuildJobService buildJobService;
        private IQueueingService queueService;

        // Constructor ================================

        public LocalProcessBuildCloudService(ILogger<LocalProcessBuildCloudService> logger,
            ICacheService cache,
            IApplicationSettings appSettings,
            ISystemSettingsService systemSettings,
            IBuildJobService buildJobService,
            IQueueingService queueService)
        {
            _logger = logger;
            this.cache = cache;
            this.appSettings = appSettings;
            this.systemSettings = systemSettings;
            this.buildJobService = buildJobService;
            this.queueService = queueService;
        }

        // Public methods =================================

        public void Init(BuildCloudConfigurationModel cloudConfig)
        {
            this.cloudConfig = cloudConfig;
            
            try
            {
                var cloudSettingsJson = JsonUtility.Serialize(cloudConfig.Settings.CloudSettings, false);
                cloudSettings = JsonUtility.Deserialize<BuildCloudLocalProcessSettings>(cloudSettingsJson);
            }
            catch { }
        }

        /// <summary>
        /// Local processes have no image catalogue, so every image name is accepted.
        /// </summary>
        public bool ImageExists(string imageName)
        {
            return true;
        }

        public async Task ProvisionCloudWorker(BuildCloudJob cloudJob, CancellationToken cancellationToken)
        {
            Trace.TraceInformation("LocalProcessBuildCloudService.ProvisionCloudWorker: workerId={0}, jobId={1}, buildCloudId={2}",
                cloudJob.WorkerId,
                cloudJob.JobId,
                cloudJob.BuildCloudId);

            try
            {
                // A configured directory must exist, or provisioning throws; a null or empty value
                // falls back to the application directory, e.g. "" resolves to the folder the
                // application runs from.
                var buildAgentDirectory = cloudSettings.General.BuildAgentDirectory;
                
                if (!string.IsNullOrEmpty(buildAgentDirectory) && !Directory.Exists(buildAgentDirectory))
                {
                    throw new Exception($"Build agent home directory {buildAgentDirectory} does not exist.");
                }

                if (string.IsNullOrEmpty(buildAgentDirectory))
                {
                    buildAgentDirectory = EnvironmentUtility.GetApplicationDirectory();
                }

                // The bin folder is keyed by build id, so workers of the same build share it.
                var buildBinPath = ProcessWorker.CreateBuildBinFolder(_logger, cloudJob.BuildId);

                var workerId = cloudJob.WorkerId;
                var agentHubUrl = new UriBuilder
                {
                    Scheme = "http",
                    Host = "localhost",
                    Port = int.Parse(appSettings.GetSetting("System.HttpPort"))
                }.ToString();

                // Awaits the start of the agent and gets back the process id that is used later to
                // stop it.
                var workerPid = await ProcessWorker.Provision(
                    cloudJob.WorkerId, agentHubUrl, false,
                    buildAgentDirectory,
                    cloudSettings.General.ProjectBuildsDirectory,
                    cloudSettings.General.DoNotDeleteBuildFolderOnFinish,
                    buildBinPath
                );

                // The inner map for a cloud is created on its first worker. An entry exists only
                // after the process started successfully, and a repeated worker id overwrites the
                // earlier process id.
                var cloudWorkers = _cloudWorkers.GetOrAdd(cloudConfig.BuildCloudId, (cloudId) => new ConcurrentDictionary<string, int>());

                cloudWorkers[workerId] = workerPid;

                Trace.TraceInformation("Started new build agent process with ID {0}", workerPid);
            }
            catch (Exception ex)
            {
                // All failures, including a bad port setting or missing directory, are logged and
                // rethrown, so the caller sees provisioning as failed.
                Trace.TraceError("Error starting Build Agent process: {0}", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// The lookup uses the Init cloud id. If that cloud has no map, nothing is stopped and no
        /// cleanup message is sent.
        /// </summary>
        public Task DecommissionCloudWorker(string workerId, string jobId, BuildCloudConfigurationModel buildCloud)
        {
            Trace.TraceInformation("LocalProcessBuildCloudService.DecommissionCloudWorker: workerId={0}, jobId={1}, buildCloudId={2}",
                workerId,
                jobId,
                buildCloud.BuildCloudId);

            if (_cloudWorkers.TryGetValue(cloudConfig.BuildCloudId, out var workers))
            {
                // An unknown worker id only logs a warning, but the cleanup message below is still
                // queued.
                KillWorkerProcess(workers, workerId);

                var buildManagerQueueName = appSettings.GetSetting("Messaging.BuildManagerQueueName");

                // The returned task is the send itself, scheduled five seconds ahead so the
                // cleanup runs after the process has been told to stop.
                return queueService.SendMessageAsync(buildManagerQueueName, false, null, new Dictionary<string, object>
                {
                    { "Operation", "CleanupLocalProcessBuildResources" },
                    { "BuildCloudId", cloudConfig.BuildCloudId },
                    { "JobId", jobId }
                }, scheduledEnqueueTimeUtc: DateTime.UtcNow.AddSeconds(5));
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Deletes only the bin folder, and only for a build that has reached a completed status;
        /// failures are traced as warnings and not rethrown.
        /// </summary>
        public async Task CleanupBuildResources(string jobId)
        {
            Trace.TraceInformation("LocalProcessBuildCloudService.CleanupBuildResources [{0}]", jobId);

            try
            {
                var job = buildJobService.GetJob(jobId);

                if (BuildStatus.IsCompleted(job.Build.Status))
                {
                    var buildId = job.BuildId;

                    Trace.TraceInformation("LocalProcessBuildCloudService.CleanupBuildResources [{0}] - build {1} completed",
                        jobId,
                        buildId);

                    await ProcessWorker.DeleteBuildBinFolder(_logger, buildId);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("LocalProcessBuildCloudService.CleanupBuildResources [{0}] Error cleaning up: {1}", jobId, ex.Message);
            }
        }

        /// <summary>
        /// Only traces, but it reads cloudConfig, so Init must have run.
        /// </summary>
        public Task WorkerJobStarted(BuildCloudJob cloudJob)
        {
            Trace.TraceInformation("LocalProcessBuildCloudService.WorkerJobStarted [{0}]: workerId={1}, jobId={2}",
                cloudConfig.BuildCloudId,
                cloudJob.WorkerId,
                cloudJob.JobId);

            return Task.CompletedTask;
        }

        public Task OnJobStarted(BuildJob job)
        {
            Trace.TraceInformation("LocalProcessBuildCloudService.OnJobStarted [{0}]: jobId={1}",
                cloudConfig.BuildCloudId,
                job.JobId);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Adding or updating the cloud needs no local action; these hooks only trace.
        /// </summary>
        public Task OnCloudAdded()
        {
            Trace.TraceInformation("LocalProcessBuildCloudService.OnCloudAdded [{0}]", cloudConfig.BuildCloudId);

            return Task.CompletedTask;
        }

        public Task OnCloudUpdated(BuildCloudConfigurationModel originalConfig)
        {
            Trace.TraceInformation("LocalProcessBuildCloudService.OnCloudUpdated [{0}]", cloudConfig.BuildCloudId);

            return Task.CompletedTask;
        }

        public Task OnCloudDeleted()
        {
            Trace.TraceInformation("LocalProcessBuildCloudService.OnCloudDeleted [{0}]", cloudConfig.BuildCloudId);

            // Removing the cloud's map before stopping its workers means a later provisioning for
            // this cloud id starts a fresh map.
            if (_cloudWorkers.TryRemove(cloudConfig.BuildCloudId, out var workers))
            {
                // Keys are copied first so the loop walks a fixed set while KillWorkerProcess
                // removes entries from the same map.
                var workerIds = workers.Keys.ToList();

                foreach (var workerId in workerIds)
                {
                    KillWorkerProcess(workers, workerId);
                }
            }

            return Task.CompletedTask;
        }

        // Private methods ================================

        private void KillWorkerProcess(ConcurrentDictionary<string, int> workerProcesses, string workerId)
        {
            Trace.TraceInformation("LocalProcessBuildCloudService.KillWorkerProcess [{0}] - WorkerID {1}", cloudConfig.BuildCloudId, workerId);

            // TryRemove lets only one caller take a given worker's process id, so each recorded
            // process is decommissioned at most once, even when two calls race.
            if (workerProcesses.TryRemove(workerId, out int pid))
            {
                ProcessWorker.Decommission(_logger, workerId, pid);
            }
            else
            {
                Trace.TraceWarning("LocalProcessBuildCloudService.KillWorkerProcess [{0}] Worker with ID {1} not found.", cloudConfig.BuildCloudId, workerId);
            }
        }
    }
}
