/*
 * Drives one build worker through a polling state machine whose state lives in registry-backed
 * WorkerMetadata, so a restarted agent resumes from the stored status. Start launches RunAsync,
 * which loops: it rereads Status, runs the matching step, and each step moves the worker on
 * through SetStatus, typically Create, Ready, StartingJob, Busy, Recreate and back to Create. In
 * Ready it waits for a job request from AppHost and starts a Docker container, or in simulation
 * mode an AppHost job. It then watches job start and finish events against deadlines computed from
 * StatusUpdated. Errors send the worker to Maintenance, which backs off and then recreates it;
 * Delete cancels the loop, and cancellation removes the container and the registry state.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Landedex.Models;
using System.Collections.Concurrent;

namespace Landedex.HostAgent.Docker
{
    public class Worker : IWorker
    {
        /// <summary>
        /// Supplies the build cloud id, Docker settings, image paths, the job start timeout and the
        /// available worker count used by the steps below.
        /// </summary>
        private DockerWorkerCloud cloud;
        private readonly string workerName;
        /// <summary>
        /// Created in Start and cancelled and disposed in Delete; its token is passed to the
        /// subscriptions and most waits, so cancellation ends RunAsync.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private CancellationToken _cancellationToken;

        private readonly WorkerMetadata _metadata;
        private readonly WorkerConfiguration _configuration;

        /// <summary>
        /// Guarded by _startedLock and never reset once true, so Start launches the loop at most
        /// once per instance.
        /// </summary>
        private bool started;
        /// <summary>
        /// Set after the Ready or Maintenance trace is written and cleared by SetStatus only when
        /// the status really changes, so repeated polls in one state trace once and
        /// CheckMaintenance records its start time once per Maintenance entry.
        /// </summary>
        private bool statusSignaled;
        /// <summary>
        /// In-memory UTC time when the current Maintenance period was first polled; it is not
        /// persisted, so after a restart the backoff counts again from the first poll.
        /// </summary>
        private DateTime maintenanceStarted;

        public string Name
        {
            get { return workerName; }
        }

        public WorkerMetadata Metadata
        {
            get
            {
                // The lock covers only handing out the reference; each property read or write on
                // the metadata goes to the registry.
                lock (_metadataLock)
                {
                    return _metadata;
                }
            }
        }

        public WorkerConfiguration Configuration
        {
            get
            {
                lock (_configurationLock)
                {
                    return _configuration;
                }
            }
        }

        private object _startedLock = new object();
        private object _metadataLock = new object();
        private object _configurationLock = new object();

        public Worker(DockerWorkerCloud cloud, string workerName)
        {
            this.cloud = cloud;
            this.workerName = workerName;

            // Metadata is keyed by build cloud id and worker name, so instances with the same pair
            // share the same stored state.
            this._metadata = new WorkerMetadata(cloud.Configuration.BuildCloudId, workerName);
            this._configuration = new WorkerConfiguration();
        }

        /// <summary>
        /// RunAsync runs synchronously until its first pending await, and only then does Start mark
        /// the worker as started and return.
        /// </summary>
        public void Start()
        {
            TraceInfo("Start", this.workerName);

            lock (_startedLock)
            {
                if (!this.started)
                {
                    // A fresh token source for this run, which Delete cancels to stop the loop.
                    this._cancellationTokenSource = new CancellationTokenSource();
                    this._cancellationToken = _cancellationTokenSource.Token;
                    RunAsync();

                    this.started = true;
                    TraceInfo("Started", this.workerName);
                }
                else
                {
                    TraceInfo("Already started", this.workerName);
                }
            }
        }

        /// <summary>
        /// Each pass runs one step; a step moves on by writing a new status, or returns with the
        /// status unchanged so the same step runs again (Ready listens in 10-second windows,
        /// Maintenance sleeps 10 seconds). Cancellation, seen at the top of a pass or as an
        /// OperationCanceledException from a cancelled wait, deletes the container and metadata and
        /// ends the loop. Any other exception, including an unparsable stored status, switches to
        /// Maintenance and the loop continues.
        /// </summary>
        public async Task RunAsync()
        {
            TraceInfo("Run", this.workerName);
            while (true)
            {
                try
                {
                    _cancellationToken.ThrowIfCancellationRequested();

                    switch (Metadata.Status)
                    {
                        case WorkerStatus.Create:
                            await CreateWorker();
                            break;
                            
                        case WorkerStatus.Ready:
                            await ReceiveJob();
                            break;

                        case WorkerStatus.StartingJob:
                            await EnsureJobStarted();
                            break;

                        case WorkerStatus.Busy:
                            await EnsureJobFinished();
                            break;

                        case WorkerStatus.Recreate:
                            await RecreateWorker();
                            break;

                        case WorkerStatus.Maintenance:
                            await CheckMaintenance();
                            break;

                        case WorkerStatus.Off:
                            await TurnOffWorker();
                            break;

                        default:
                            EnableMaintenance("Unknown status: " + Metadata.Status);
                            break;
                    }
                }
                catch (OperationCanceledException cancelledException)
                {
                    TraceError("Terminating worker state loop: {0}", cancelledException.Message);
                    await Terminate();
                    return;
                }
                catch (Exception unhandledException)
                {
                    TraceError("Global unhandled RunAsync error: {0}", unhandledException.ToString());
                    // SetStatus tolerates an unreadable status, so a corrupt stored value is
                    // overwritten with Maintenance here.
                    EnableMaintenance("Global unhandled RunAsync error", unhandledException);
                }
            }
        }

        /// <summary>
        /// For a running loop, cancellation lets RunAsync perform Terminate itself; for an
        /// unstarted worker, started is set first so a later Start cannot launch the loop, and
        /// Terminate is called directly.
        /// </summary>
        public void Delete()
        {
            TraceInfo("Deleting worker from cloud.");

            lock (_startedLock)
            {
                if (this.started)
                {
                    // started can also be true from the branch below, where no token source was
                    // created; a second Delete of such a worker lands in the else branch.
                    if (_cancellationTokenSource != null)
                    {
                        _cancellationTokenSource.Cancel();
                        _cancellationTokenSource.Dispose();
                        TraceInfo("Cancellation of Run() loop initiated.");
                    }
                    else
                    {
                        TraceInfo("Cannot delete already terminated worker.");
                    }
                }
                else
                {
                    this.started = true;
                    Terminate();
                    TraceInfo("Worker was not started - just remove it from the underlying cloud.");
                }
            }
        }

        public bool IsReady()
        {
            return Metadata.Status == WorkerStatus.Ready;
        }

        /// <summary>
        /// Writes Reserved while the worker sits in ReceiveJob; if no request arrives by the end of
        /// the current 10-second window, that method recreates the worker. The returned id is the
        /// one ReceiveJob subscribes with.
        /// </summary>
        public string Reserve()
        {
            Metadata.Status = WorkerStatus.Reserved;
            return Metadata.WorkerId;
        }

        /// <summary>
        /// If container deletion throws, the registry key is kept and the error is only traced, so
        /// Terminate does not throw to its callers.
        /// </summary>
        private async Task Terminate()
        {
            TraceInfo("Terminating worker");

            try
            {
                await DeleteWorkerInternal();

                TraceInfo("Delete metadata");
                Metadata.Delete();
                
                TraceInfo("Worker terminated");
            }
            catch (Exception exception)
            {
                TraceError("Error terminating worker: {0}", exception.ToString());
            }
        }
        
        private async Task CreateWorker()
        {
            // A new 32-hex-digit id (format "N", no hyphens) on each creation, so a recreated
            // worker subscribes for jobs under a different id.
            Metadata.WorkerId = Guid.NewGuid().ToString("N");

            TraceInfo("Create worker");

            await SetWorkerReady();
        }

        /// <summary>
        /// One 10-second listening window: a job request starts the job and moves to StartingJob, a
        /// timeout while Reserved moves to Recreate, and a plain timeout returns with the status
        /// unchanged so RunAsync calls this again. A cancelled delay ends the wait without
        /// throwing; the next loop pass then throws on the token.
        /// </summary>
        private async Task ReceiveJob()
        {
            if (!statusSignaled)
            {
                TraceInfo("Ready");
                statusSignaled = true;
            }

            // subscribe to job request
            TaskCompletionSource<HostAgentJobRequest> tscRequestReceived = AppHost.JobRequestReceived(Metadata.WorkerId, _cancellationToken);
            Task<HostAgentJobRequest> requestReceivedTask = tscRequestReceived.Task;

            // wait for request, tiemout or cancellation
            Task finished = await Task.WhenAny(requestReceivedTask, Task.Delay(TimeSpan.FromSeconds(10), _cancellationToken));

            // received job request
            if (finished == requestReceivedTask)
            {
                // Reached only when the request task has completed, so Result does not block.
                string jobId = requestReceivedTask.Result.JobId;
                int jobTimeout = requestReceivedTask.Result.JobTimeout;
                string jobName = requestReceivedTask.Result.JobName;
                string imageName = requestReceivedTask.Result.ImageName;
                TraceInfo("Received job message: JobId={0}, JobName={1}, JobTimeout={2}, ImageName={3}", jobId, jobName, jobTimeout, imageName);

                // Persisted so the StartingJob and Busy steps, and a restarted agent, can read the
                // job details.
                Metadata.JobId = jobId;
                Metadata.JobTimeout = jobTimeout;
                Metadata.JobName = jobName;
                Metadata.ImageName = imageName;

                try
                {
                    // assign worker to build job
                    await AppHost.AssignWorkerToBuildJob(Metadata.JobId, cloud.Configuration.BuildCloudId, Metadata.WorkerId);

                    // start Docker container and build job
                    if (!AppSettings.SimulationMode)
                    {
                        // Cloud-specific settings win; empty values fall back to the app-wide URL
                        // and to a BuildAgent folder under Program Files.
                        string landedexUrl = this.cloud.DockerSettings.General.LandeDexUrl;
                        if (String.IsNullOrEmpty(landedexUrl))
                            landedexUrl = AppSettings.LandeDexUrl;

                        string buildAgentDirectory = this.cloud.DockerSettings.General.BuildAgentDirectory;
                        if (String.IsNullOrEmpty(buildAgentDirectory))
                            buildAgentDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BuildAgent");

                        // A missing directory throws into the catch below, which recreates the
                        // worker.
                        if (!Directory.Exists(buildAgentDirectory))
                            throw new Exception(String.Format("Build agent home directory {0} does not exist.", buildAgentDirectory));

                        string targetPath = "C:\\LandeDexBuildAgent";
                        // The command runs the service executable under targetPath, followed by
                        // the worker id as its only argument.
                        string appCmd = String.Format("{0} {1}", Path.Combine(targetPath, "Landedex.BuildAgent.Service.exe"), Metadata.WorkerId);
                        Dictionary<string, string> envvars = new Dictionary<string, string>();
                        envvars.Add("LANDEDEX_BUILD_AGENT_WORKER_PROCESS_Mode", "Docker");
                        envvars.Add("LANDEDEX_BUILD_AGENT_WORKER_PROCESS_LandeDexUrl", landedexUrl);
                        // The container id is stored so DeleteWorkerInternal can remove the
                        // container later, also after an agent restart.
                        this.Metadata.ContainerId = await DockerUtility.StartContainer(cloud.GetImagePath(imageName), buildAgentDirectory, targetPath, envvars, appCmd);

                        TraceInfo("Started new container with ID {0}", Metadata.ContainerId);
                    }
                    else
                    {
                        // This path stores no container id.
                        await AppHost.StartHyperVBuildWorkerJob(Metadata.WorkerId, Metadata.JobId);
                    }

                    // we need to ensure job had started in timeout or restart it
                    SetStatus(WorkerStatus.StartingJob);
                }
                catch (Exception exception)
                {
                    TraceError("Error starting Docker container: {0}", exception.Message);
                    // Any failure, including one after the job was assigned, recreates the worker;
                    // RecreateWorker deletes a container whose id is already stored.
                    SetStatus(WorkerStatus.Recreate);
                }
            }
            else if (Metadata.Status == WorkerStatus.Reserved)
            {
                TraceInfo("Job not received, but worker was in Reserved state. Re-creating worker...");

                // Completes the pending subscription with a null request before leaving it.
                if (!tscRequestReceived.Task.IsCompleted)
                    tscRequestReceived.SetResult(null);

                SetStatus(WorkerStatus.Recreate);
            }
        }
        
        /// <summary>
        /// Each pass leaves StartingJob unless an exception is thrown, since every branch sets a
        /// new status. The wait ends at StatusUpdated plus GetJobStartTimeout seconds: with a
        /// 120-second timeout and the status written 30 seconds ago it waits 90000 ms, and a
        /// deadline already past gives 0, so the delay completes at once. On timeout it asks
        /// AppHost for the job status.
        /// </summary>
        private async Task EnsureJobStarted()
        {
            TraceInfo("Waiting worker for {0} seconds to start a job...", cloud.GetJobStartTimeout());
            string jobId = Metadata.JobId;

            // calculate timeout from StartingJob status update time
            TimeSpan timeBeforeTimeoutCheck = (Metadata.StatusUpdated.AddSeconds(cloud.GetJobStartTimeout()) - DateTime.Now);
            int timeBeforeTimeoutCheckMilliseconds = timeBeforeTimeoutCheck.TotalMilliseconds > 0 ? Convert.ToInt32(timeBeforeTimeoutCheck.TotalMilliseconds) : 0;

            // subscribe to job started
            TaskCompletionSource<bool> tscJobStarted = AppHost.JobStarted(jobId, _cancellationToken);
            Task<bool> jobStartedTask = tscJobStarted.Task;

            // subscribe to job finished
            TaskCompletionSource<bool> tscJobFinished = AppHost.JobFinished(jobId, _cancellationToken);
            Task<bool> jobFinishedTask = tscJobFinished.Task;

            // wait for job started, job finished or timeout
            Task finished = await Task.WhenAny(jobStartedTask, jobFinishedTask, Task.Delay(timeBeforeTimeoutCheckMilliseconds));

            if (finished == jobStartedTask)
            {
                TraceInfo("Job {0} has started successfully.", jobId);
                SetStatus(WorkerStatus.Busy);
            }
            else if (finished == jobFinishedTask)
            {
                TraceInfo("Job {0} has finished within check interval.", jobId);

                // Completing unused subscriptions with false settles them before they are dropped.
                if (!tscJobStarted.Task.IsCompleted)
                    tscJobStarted.SetResult(false);

                SetStatus(WorkerStatus.Recreate);
            }
            else
            {
                // Kept when GetJobStatus throws, which leads to the not-started branch and a
                // Recreate.
                string jobStatus = "queued";
                try
                {
                    jobStatus = await AppHost.GetJobStatus(jobId);
                    TraceInfo("Job {0} status is '{1}'", jobId, jobStatus);
                }
                catch (Exception exception)
                {
                    TraceError("Error reading job {0} status: {1}", jobId, exception.Message);
                }

                if (jobStatus == "running")
                {
                    TraceInfo("Job {0} has started successfully (after checking job status).", jobId);

                    if (!tscJobStarted.Task.IsCompleted)
                        tscJobStarted.SetResult(false);

                    SetStatus(WorkerStatus.Busy);
                }
                else if (jobStatus != "queued")
                {
                    // Any status other than running or queued is treated as the job having already
                    // ended.
                    TraceInfo("Job {0} has finished within check interval (after checking job status). Reverting worker...", jobId);

                    if (!tscJobStarted.Task.IsCompleted)
                        tscJobStarted.SetResult(false);

                    if (!tscJobFinished.Task.IsCompleted)
                        tscJobFinished.SetResult(false);

                    SetStatus(WorkerStatus.Recreate);
                }
                else
                {
                    TraceError("Guest OS has not started job {0} in {1} seconds. Reverting worker and retry job...", jobId, cloud.GetJobStartTimeout());

                    if (!tscJobStarted.Task.IsCompleted)
                        tscJobStarted.SetResult(false);

                    if (!tscJobFinished.Task.IsCompleted)
                        tscJobFinished.SetResult(false);

                    SetStatus(WorkerStatus.Recreate);
                }
            }
        }

        /// <summary>
        /// The deadline is StatusUpdated, written when Busy was set, plus the job timeout and one
        /// extra minute: a 30-minute job whose Busy status was set 10 minutes ago waits at most 21
        /// minutes. If the deadline has already passed, for example after an agent restart, no wait
        /// happens. Every outcome ends in Recreate, so a container serves one job only.
        /// </summary>
        private async Task EnsureJobFinished()
        {
            string jobId = Metadata.JobId;
            int jobTimeout = Metadata.JobTimeout;

            TimeSpan timeBeforeTimeout = (Metadata.StatusUpdated.AddMinutes(jobTimeout + 1) - DateTime.Now);

            TraceInfo("Ensure job {0} has finished in {1} minutes...", jobId, jobTimeout);

            if (timeBeforeTimeout.TotalMilliseconds > 0)
            {
                // subscribe to job finished
                TaskCompletionSource<bool> tscJobFinished = AppHost.JobFinished(jobId, _cancellationToken);
                Task<bool> jobFinishedTask = tscJobFinished.Task;

                // wait for job finished or timeout
                Task finished = await Task.WhenAny(jobFinishedTask, Task.Delay(timeBeforeTimeout, _cancellationToken));
                if (finished == jobFinishedTask)
                {
                    TraceInfo("Job {0} has finished. Reverting worker...", jobId);
                }
                else
                {
                    TraceError("Job {0} has not finished in {1} minutes. Reverting worker...", jobId, jobTimeout);

                    if (!tscJobFinished.Task.IsCompleted)
                        tscJobFinished.SetResult(false);
                }
            }

            SetStatus(WorkerStatus.Recreate);
        }

        /// <summary>
        /// Removes the container and parks the worker in Maintenance, whose backoff later recreates
        /// it.
        /// </summary>
        private async Task TurnOffWorker()
        {
            await DeleteWorkerInternal();

            SetStatus(WorkerStatus.Maintenance);
        }

        /// <summary>
        /// If deletion fails, the rethrown error skips the Create status and the worker stays in
        /// Maintenance, so deletion is retried after the backoff.
        /// </summary>
        private async Task RecreateWorker()
        {
            await DeleteWorkerInternal();

            SetStatus(WorkerStatus.Create);
        }

        /// <summary>
        /// The ids are cleared only after Docker reports success, and they are written as empty
        /// strings rather than removed; the emptiness check treats both cases alike. With no stored
        /// container id, WorkerId is left as it is, and CreateWorker replaces it anyway.
        /// </summary>
        private async Task DeleteWorkerInternal()
        {
            TraceInfo("Delete Docker container");

            if (String.IsNullOrEmpty(Metadata.ContainerId))
            {
                TraceInfo("No container should be deleted");
            }
            else
            {
                try
                {
                    // delete container
                    await DockerUtility.DeleteContainer(Metadata.ContainerId);
                    TraceInfo("Docker container with ID {0} has been deleted", Metadata.ContainerId);

                    Metadata.ContainerId = "";
                    Metadata.WorkerId = "";
                }
                catch (Exception exception)
                {
                    // Maintenance is set here and the error is rethrown, so callers do not change
                    // status or remove the metadata while the container id is still stored.
                    this.EnableMaintenance("Error deleting Docker container", exception);
                    throw;
                }
            }
        }

        /// <summary>
        /// StatusUpdated is refreshed on every call, even when the status is unchanged, because the
        /// StartingJob and Busy deadlines are measured from it.
        /// </summary>
        private void SetStatus(WorkerStatus status)
        {
            bool changed = true;
            try
            {
                // Reading throws when the stored text is not a WorkerStatus name.
                changed = Metadata.Status != status;
            }
            catch (Exception)
            {
                // An unreadable stored status counts as a change and is overwritten below.
            }

            if (changed)
            {
                statusSignaled = false;
            }

            Metadata.Status = status;
            Metadata.StatusUpdated = DateTime.Now;
        }

        /// <summary>
        /// The reported capacity is the cloud's current available count plus one for this worker,
        /// computed before its status becomes Ready.
        /// </summary>
        private async Task SetWorkerReady()
        {
            TraceInfo("Setting worker to ready state");

            try
            {
                // push cloud with one more worker capacity
                await AppHost.UpdateCloudAvailability(cloud.Configuration.BuildCloudId, cloud.GetAvailableWorkers() + 1);
            }
            catch (Exception exception)
            {
                TraceError("Error updating cloud availability while setting worker to ready state: {0}", exception.ToString());
                // we might need to ignore it however
            }
            finally
            {
                // if we could not update the cloud
                // the new worker will be deleted eventually
                // in the next 2 minutes
                SetStatus(WorkerStatus.Ready);
                TraceInfo("Worker is ready");
            }
        }

        /// <summary>
        /// Stores the error text in the registry for inspection; a null exception leaves any
        /// earlier LastException in place. Entering Maintenance again while already in it does not
        /// restart the backoff, because statusSignaled is reset only on a real change.
        /// </summary>
        private void EnableMaintenance(string message, Exception ex = null)
        {
            TraceInfo("Entering Maintenance mode.");
            // The message is passed as an argument rather than as the format, so braces in it or
            // in exception text are not read as format items.
            TraceError("{0}", message);

            Metadata.LastError = message;
            if (ex != null)
            {
                TraceError("{0}", ex.ToString());
                Metadata.LastException = ex.ToString();
            }

            SetStatus(WorkerStatus.Maintenance);
        }

        /// <summary>
        /// Polls every 10 seconds until MaintenanceBackoffTimeout seconds have passed since the
        /// first poll of this Maintenance period: with a 60-second backoff, the recreate happens on
        /// the sixth poll. A cancelled token makes the delay throw, which RunAsync treats as
        /// termination.
        /// </summary>
        private async Task CheckMaintenance()
        {
            if (!statusSignaled)
            {
                TraceInfo("Maintenance");

                maintenanceStarted = DateTime.UtcNow;

                statusSignaled = true;
            }

            await Task.Delay(TimeSpan.FromSeconds(10), _cancellationToken);

            if (DateTime.UtcNow >= maintenanceStarted.AddSeconds(AppSettings.MaintenanceBackoffTimeout))
            {
                SetStatus(WorkerStatus.Recreate);
            }
        }

        private void TraceInfo(string message, params object[] args)
        {
            // The worker name prefix becomes part of the format string, and Trace formats args
            // into it.
            Trace.TraceInformation("[" + workerName + "] " + message, args);
        }

        private void TraceError(string message, params object[] args)
        {
            Trace.TraceError("[" + workerName + "] " + message, args);
        }
    }
}
