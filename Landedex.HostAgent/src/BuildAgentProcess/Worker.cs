/*
 * Drives one build worker through a state machine whose state is kept in the registry: RunAsync
 * rereads Metadata.Status on each pass and calls one handler, which advances the worker through
 * SetStatus. A normal cycle is Create, Ready or Reserved while waiting for a job, StartingJob once
 * the job is handed to a build agent, Busy, then Recreate, which kills the process and returns to
 * Create. Errors that reach RunAsync switch to Maintenance, which returns to Recreate after a
 * backoff. Start creates the cancellation token; Delete cancels it, and the cleanup then kills the
 * process and removes the registry key.
 */
using Landedex.Models;
using Landedex.Utilities;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.HostAgent.BuildAgentProcess
{
    /// <summary>
    /// Reserve and IsReady share nothing with the loop except the registry-backed Metadata, so a
    /// status they write is what the loop reads on its next pass.
    /// </summary>
    public class Worker : IWorker
    {
        /// <summary>
        /// Supplies the cloud id, process settings, job start timeout and available worker count
        /// that the handlers use.
        /// </summary>
        private BuildAgentProcessWorkerCloud cloud;
        private readonly string workerName;
        private object _startedLock = new object();

        /// <summary>
        /// Created by Start. The loop checks the token at the top of each pass and passes it to its
        /// waits, so cancelling it from Delete ends the loop.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private CancellationToken _cancellationToken;

        private readonly WorkerMetadata _metadata;
        private readonly WorkerConfiguration _configuration;

        private object _metadataLock = new object();
        private object _configurationLock = new object();

        /// <summary>
        /// False right after a status change. The Ready and Maintenance handlers set it on their
        /// first pass, so their entry work (a log line, and for Maintenance the backoff clock) runs
        /// once per stay in that status.
        /// </summary>
        private bool statusSignaled;
        /// <summary>
        /// UTC time at which the current Maintenance stay began; CheckMaintenance measures the
        /// backoff from it.
        /// </summary>
        private DateTime maintenanceStarted;

        /// <summary>
        /// Guarded by _startedLock. Once it is true, Start does nothing. Delete also sets it on a
        /// never-started worker, so the loop cannot be launched afterwards.
        /// </summary>
        private bool _started;

        public string Name
        {
            get
            {
                return workerName;
            }
        }

        public WorkerMetadata Metadata
        {
            get
            {
                // The lock only guards reading the reference; registry access behind each property
                // is serialized by WorkerMetadata's own static lock.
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

        /// <summary>
        /// Nothing is read here. The metadata points at this worker's registry key, so a worker
        /// built with a name used before picks up the stored status, ids and times on its first
        /// loop pass.
        /// </summary>
        public Worker(BuildAgentProcessWorkerCloud cloud, string workerName)
        {
            this.cloud = cloud;
            this.workerName = workerName;
            
            _metadata = new WorkerMetadata(cloud.Configuration.BuildCloudId, workerName);
            _configuration = new WorkerConfiguration();
        }

        public void Start()
        {
            TraceInfo("Start", workerName);

            lock (_startedLock)
            {
                if (!_started)
                {
                    // The token must exist before RunAsync begins, because the loop's first pass
                    // checks it.
                    _cancellationTokenSource = new CancellationTokenSource();
                    _cancellationToken = _cancellationTokenSource.Token;

                    _started = true;

                    // Not awaited. The loop runs on this thread, still inside the lock, until its
                    // first await that does not finish at once, and then continues on its own.
                    RunAsync();

                    TraceInfo("Started", workerName);
                }
                else
                {
                    TraceInfo("Already started", workerName);
                }
            }
        }

        public async Task RunAsync()
        {
            TraceInfo("Run", workerName);

            while (true)
            {
                try
                {
                    // Cancellation is seen here at the latest on the next pass, because the
                    // handlers' Task.WhenAny waits return rather than throw when their delay is
                    // cancelled.
                    _cancellationToken.ThrowIfCancellationRequested();

                    // Reread from the registry on every pass. An absent value reads as Create, so
                    // a new or deleted worker starts by creating.
                    switch (Metadata.Status)
                    {
                        case WorkerStatus.Create:
                            await CreateWorker();
                            break;

                        case WorkerStatus.Ready:
                        case WorkerStatus.Reserved:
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

                        // Reached by a stored numeric string that parses to an undefined value,
                        // for example "42". An unknown name makes Enum.Parse throw instead, and
                        // the general catch below handles it.
                        default:
                            EnableMaintenance("Unknown status: " + Metadata.Status, null);
                            break;
                    }
                }
                catch (OperationCanceledException ex)
                {
                    // Only cancellation leaves the loop, and it kills the process and deletes the
                    // registry key before returning.
                    TraceError("Terminating worker state loop: {0}", ex.Message);
                    await Terminate();
                    break;
                }
                catch (Exception ex)
                {
                    // Any other error parks the worker in Maintenance and the loop keeps going.
                    // Because EnableMaintenance overwrites the stored status, an unparsable status
                    // value is replaced by Maintenance.
                    TraceError("Global unhandled RunAsync error: {0}", ex.ToString());
                    EnableMaintenance("Global unhandled RunAsync error", ex);
                }
            }
        }

        /// <summary>
        /// A running loop is only asked to stop, and its cancellation handler does the cleanup. A
        /// worker that was never started is cleaned up here directly.
        /// </summary>
        public void Delete()
        {
            TraceInfo("Deleting worker from cloud.");

            lock (_startedLock)
            {
                if (_started)
                {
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
                    _started = true;
                    // Not awaited, but DeleteWorkerInternal awaits an already-completed delay, so
                    // the process kill and the registry key removal finish before this call
                    // returns.
                    Terminate();

                    TraceInfo("Worker was not started - just remove it from the underlying cloud.");
                }
            }
        }

        /// <summary>
        /// Reads the stored status, so a Reserved worker counts as not ready.
        /// </summary>
        public bool IsReady()
        {
            return Metadata.Status == WorkerStatus.Ready;
        }

        /// <summary>
        /// Writes the status directly rather than through SetStatus, so StatusUpdated keeps the
        /// time the worker became Ready. The first ReceiveJob wait that ends without a job after
        /// this sends the worker to Recreate.
        /// </summary>
        public string Reserve()
        {
            Metadata.Status = WorkerStatus.Reserved;
            return Metadata.WorkerId;
        }

        /// <summary>
        /// Errors are logged and swallowed, so the loop still exits. A failed process kill sets
        /// Maintenance inside DeleteWorkerInternal instead of throwing, and the key is still
        /// deleted.
        /// </summary>
        private async Task Terminate()
        {
            TraceInfo("Terminating worker");

            try
            {
                await DeleteWorkerInternal();

                // delete metadata from registry
                TraceInfo("Delete metadata");
                Metadata.Delete();

                TraceInfo("Worker terminated");
            }
            catch (Exception ex)
            {
                TraceError("Error terminating worker: {0}", ex.ToString());
            }
        }

        private async Task CreateWorker()
        {
            // The id is 32 hex digits without hyphens. It is the build agent's command-line
            // argument and the id under which job requests are awaited.
            Metadata.WorkerId = Guid.NewGuid().ToString("N");

            TraceInfo("Create worker");

            await SetWorkerReady();
        }

        private async Task ReceiveJob()
        {
            // Logs Ready once per stay, not on every ten-second pass.
            if (!statusSignaled)
            {
                TraceInfo("Ready");
                statusSignaled = true;
            }

            // Registers a waiter for a job request addressed to this worker id.
            var tscRequestReceived = AppHost.JobRequestReceived(Metadata.WorkerId, _cancellationToken);

            var requestReceivedTask = tscRequestReceived.Task;

            // WhenAny does not throw here, even on cancellation; the pass just ends and the loop's
            // token check acts on it.
            await Task.WhenAny(requestReceivedTask, Task.Delay(TimeSpan.FromSeconds(10), _cancellationToken));
            // The waiter is closed when the wait ends, so a job handed over later goes back to the
            // server (AssignJobToCloud) instead of to a waiter nobody reads.
            tscRequestReceived.TrySetResult(null);
            // RanToCompletion with a non-null result means a real request. If the delay won, the
            // TrySetResult above completed the task with null, and the else branch handles it.
            if (requestReceivedTask.Status == TaskStatus.RanToCompletion && requestReceivedTask.Result != null)
            {
                var request = requestReceivedTask.Result;
                var jobId = request.JobId;
                var jobTimeout = request.JobTimeout;
                var jobName = request.JobName;
                var imageName = request.ImageName;
                
                TraceInfo("Received job message: JobId={0}, JobName={1}, JobTimeout={2}, ImageName={3}", jobId, jobName, jobTimeout, imageName);

                // EnsureJobStarted and EnsureJobFinished read the job id and timeout back from
                // these stored values.
                Metadata.JobId = jobId;
                Metadata.JobTimeout = jobTimeout;
                Metadata.JobName = jobName;

                try
                {
                    // notify that a worker has been assigned to the job
                    await AppHost.AssignWorkerToBuildJob(Metadata.JobId, cloud.Configuration.BuildCloudId, Metadata.WorkerId);

                    // Simulation mode starts no local process and hands the job to AppHost.
                    // ProcessId stays 0 in that case, so DeleteWorkerInternal has nothing to kill.
                    if (!AppSettings.SimulationMode)
                    {
                        var executableName = cloud.ProcessSettings.General.StartInteractiveProcess
                            ? "Landedex.BuildAgent.Interactive.exe" : "Landedex.BuildAgent.Service.exe";

                        var buildAgentDirectory = cloud.ProcessSettings.General.BuildAgentDirectory;
                        if (String.IsNullOrEmpty(buildAgentDirectory))
                        {
                            // An empty setting falls back to the LandeDex\BuildAgent folder under
                            // Program Files.
                            buildAgentDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LandeDex", "BuildAgent");
                        }

                        // A missing folder throws into the catch below, which sends the worker
                        // through Recreate back to Create and Ready with a new worker id.
                        if (!Directory.Exists(buildAgentDirectory))
                            throw new Exception(String.Format("Build agent home directory {0} does not exist.", buildAgentDirectory));

                        var buildAgentExecutable = Path.Combine(buildAgentDirectory, executableName);

                        TraceInfo("Build agent executable: {0}", buildAgentExecutable);
                        TraceInfo("Worker ID: {0}", Metadata.WorkerId);

                        var process = new Process();
                        // The worker id is the only argument. Everything else reaches the agent
                        // through the environment variables set below, added to those the child
                        // inherits from this process.
                        process.StartInfo = new ProcessStartInfo(buildAgentExecutable, Metadata.WorkerId)
                        {
                            UseShellExecute = false,
                            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                        };
                        process.StartInfo.EnvironmentVariables["LANDEDEX_BUILD_AGENT_WORKER_PROCESS_Mode"] = "Process";
                        process.StartInfo.EnvironmentVariables["LANDEDEX_BUILD_AGENT_WORKER_PROCESS_LandeDexUrl"] = AppSettings.LandeDexUrl;
                        process.StartInfo.EnvironmentVariables["LANDEDEX_BUILD_AGENT_WORKER_PROCESS_ProjectBuildsDirectory"] = cloud.ProcessSettings.General.ProjectBuildsDirectory;
                        process.StartInfo.EnvironmentVariables["LANDEDEX_BUILD_AGENT_WORKER_PROCESS_DoNotDeleteBuildFolderOnFinish"] = cloud.ProcessSettings.General.DoNotDeleteBuildFolderOnFinish.ToString();
                        process.Start();

                        // Stored in the registry so DeleteWorkerInternal can kill the agent later,
                        // including from a new Worker object.
                        Metadata.ProcessId = process.Id;

                        TraceInfo("Started new build agent process with ID {0}", Metadata.ProcessId);
                    }
                    else
                    {
                        await AppHost.StartHyperVBuildWorkerJob(Metadata.WorkerId, Metadata.JobId);
                    }

                    // SetStatus also stamps StatusUpdated, which is where the job start timeout
                    // begins.
                    SetStatus(WorkerStatus.StartingJob);
                }
                catch (Exception ex)
                {
                    // A failed assignment notice, launch or simulation call all end in Recreate,
                    // which also kills any process that was already started.
                    TraceError("Error starting Build Agent process: {0}", ex.Message);
                    SetStatus(WorkerStatus.Recreate);
                }
            }
            else
            {
                // signalr communication may failed or job has been finished without this worker
                if (Metadata.Status == WorkerStatus.Reserved)
                {
                    // A Ready worker simply waits again; only a reserved one is recycled.
                    TraceInfo("Job not received, but worker was in Reserved state. Re-creating worker...");

                    SetStatus(WorkerStatus.Recreate);
                }
            }
        }

        private async Task EnsureJobStarted()
        {
            TraceInfo("Waiting worker for {0} seconds to start a job...", cloud.GetJobStartTimeout());

            string jobId = Metadata.JobId;

            // ensure job has been started within the job start timeout
            var jobStartTimeout = Metadata.StatusUpdated.AddSeconds(cloud.GetJobStartTimeout()) - DateTime.Now;
            // This is the time left of the start timeout, counted from when StartingJob was set
            // and floored at zero. With a 120 s timeout and StatusUpdated 30 s ago, the wait is
            // 90000 ms. Once the deadline has passed, the delay is 0 and the server is asked at
            // once unless a signal has already arrived.
            int jobStartTimeoutInMs = jobStartTimeout.TotalMilliseconds > 0 ? Convert.ToInt32(jobStartTimeout.TotalMilliseconds) : 0;

            // Both waiters are registered before waiting, so a job that finishes without a start
            // signal is still noticed.
            var tcsJobStarted = AppHost.JobStarted(jobId, _cancellationToken);
            var tcsJobFinished = AppHost.JobFinished(jobId, _cancellationToken);

            var jobStartedTask = tcsJobStarted.Task;
            var jobFinishedTask = tcsJobFinished.Task;

            var completedTask = await Task.WhenAny(jobStartedTask, jobFinishedTask, Task.Delay(jobStartTimeoutInMs, _cancellationToken));
            if (completedTask == jobStartedTask)
            {
                TraceInfo("Job {0} has started successfully.", jobId);
                SetStatus(WorkerStatus.Busy);
            }
            else if (completedTask == jobFinishedTask)
            {
                TraceInfo("Job {0} has finished within check interval.", jobId);

                // Closes the start waiter that lost the race by completing it with false.
                if (!tcsJobStarted.Task.IsCompleted)
                {
                    tcsJobStarted.SetResult(false);
                }

                // A job that ended during start-up goes straight to Recreate and skips Busy.
                SetStatus(WorkerStatus.Recreate);
            }
            else
            {
                // This default is used when the status query fails, so a failed query takes the
                // revert path below.
                var jobStatus = "queued";

                try
                {
                    jobStatus = await AppHost.GetJobStatus(jobId);
                    TraceInfo("Job {0} status is '{1}'", jobId, jobStatus);
                }
                catch (Exception ex)
                {
                    TraceError("Error reading job {0} status: {1}", jobId, ex.Message);
                }

                // Only the exact strings "running" and "queued" are told apart; any other answer
                // counts as finished or cancelled.
                if (jobStatus == "running")
                {
                    TraceInfo("Job {0} has started successfully (after checking job status).", jobId);

                    if (!tcsJobStarted.Task.IsCompleted)
                    {
                        tcsJobStarted.SetResult(false);
                    }

                    // Busy is stamped now, so the job timeout in EnsureJobFinished counts from
                    // this check rather than from the real job start.
                    SetStatus(WorkerStatus.Busy);
                }
                else if (jobStatus != "queued")
                {
                    // finished or cancelled
                    TraceInfo("Job {0} has finished within check interval (after checking job status). Reverting worker...", jobId);

                    if (!tcsJobStarted.Task.IsCompleted)
                    {
                        tcsJobStarted.SetResult(false);
                    }

                    if (!tcsJobFinished.Task.IsCompleted)
                    {
                        tcsJobFinished.SetResult(false);
                    }

                    SetStatus(WorkerStatus.Recreate);
                }
                else
                {
                    // something went wrong - we're trying to revert to start fresh with different worker
                    TraceError("Guest OS has not started job {0} in {1} seconds. Reverting worker and retry job...", jobId, cloud.GetJobStartTimeout());

                    if (!tcsJobStarted.Task.IsCompleted)
                    {
                        tcsJobStarted.SetResult(false);
                    }

                    if (!tcsJobFinished.Task.IsCompleted)
                    {
                        tcsJobFinished.SetResult(false);
                    }

                    SetStatus(WorkerStatus.Recreate);
                }
            }
        }

        private async Task EnsureJobFinished()
        {
            string jobId = Metadata.JobId;
            var jobTimeout = Metadata.JobTimeout;

            // The deadline is the Busy stamp plus the job timeout plus one extra minute: a
            // JobTimeout of 60 with Busy set at 10:00 gives 11:01.
            var jobFinishTimeout = Metadata.StatusUpdated.AddMinutes(jobTimeout + 1) - DateTime.Now;

            TraceInfo("Ensure job {0} has finished in {1} minutes...", jobId, jobTimeout);

            // If the deadline has already passed, for example when a worker stored in Busy is
            // resumed late, nothing is awaited and the worker is recycled at once.
            if (jobFinishTimeout.TotalMilliseconds > 0)
            {
                var tcsJobFinished = AppHost.JobFinished(jobId, _cancellationToken);
                var jobFinishedTask = tcsJobFinished.Task;

                // A cancelled delay also makes WhenAny return it, so cancellation is logged here
                // as a timeout before the loop exits.
                var completedTask = await Task.WhenAny(jobFinishedTask, Task.Delay(jobFinishTimeout, _cancellationToken));
                if (completedTask == jobFinishedTask)
                {
                    TraceInfo("Job {0} has finished. Reverting worker...", jobId);
                }
                else
                {
                    // unexpected situation - looks like something has gone wrong
                    // revert worker again and retry job
                    TraceError("Job {0} has not finished in {1} minutes. Reverting worker...", jobId, jobTimeout);

                    if (!tcsJobFinished.Task.IsCompleted)
                    {
                        tcsJobFinished.SetResult(false);
                    }
                }
            }

            // revert worker if job considered finished for some reason (successfully or not)
            SetStatus(WorkerStatus.Recreate);
        }

        /// <summary>
        /// Kills the process and parks the worker in Maintenance, which CheckMaintenance turns into
        /// Recreate after the backoff.
        /// </summary>
        private async Task TurnOffWorker()
        {
            await DeleteWorkerInternal();

            SetStatus(WorkerStatus.Maintenance);
        }

        /// <summary>
        /// Clears the process and worker id. The following Create pass issues a new id and reports
        /// the worker Ready again.
        /// </summary>
        private async Task RecreateWorker()
        {
            await DeleteWorkerInternal();

            SetStatus(WorkerStatus.Create);
        }

        private async Task DeleteWorkerInternal()
        {
            TraceInfo("Terminate worker process");

            // A delay of zero is already complete, so the rest of the method runs synchronously.
            await Task.Delay(0);

            try
            {
                // Zero means no process was recorded, as in simulation mode or right after a
                // previous cleanup.
                if (Metadata.ProcessId != 0)
                {
                    // No process with that id means it has already exited, so it is treated as
                    // not found.
                    Process process = null;
                    try
                    {
                        // Throws ArgumentException when no running process has this id.
                        process = Process.GetProcessById(Metadata.ProcessId);
                    }
                    catch (ArgumentException)
                    {
                    }
                    if (process != null && !process.HasExited)
                    {
                        process.Kill();
                        process.Dispose();

                        TraceInfo("Process with ID {0} has been terminated", Metadata.ProcessId);
                    }
                    else
                    {
                        TraceInfo("Process with ID {0} not found or exited", Metadata.ProcessId);
                    }
                }

                // Cleared even when no process was found, so a second call only logs.
                Metadata.ProcessId = 0;
                Metadata.WorkerId = "";
            }
            catch (Exception ex)
            {
                // When this fails, ProcessId and WorkerId keep their values, so a later cleanup
                // tries the same process id again.
                EnableMaintenance("Error terminating worker process", ex);
            }
        }

        /// <summary>
        /// Every call stamps StatusUpdated, even when the status is unchanged, which restarts the
        /// start and finish timeouts measured from it.
        /// </summary>
        private void SetStatus(WorkerStatus status)
        {
            bool changed = true;
            try
            {
                changed = Metadata.Status != status;
            }
            catch (Exception)
            {
                // An unreadable stored status counts as a change and is overwritten below.
            }

            // statusSignaled is cleared only on a real change. This keeps the Maintenance backoff
            // clock running when EnableMaintenance is hit again while the worker is already in
            // Maintenance.
            if (changed)
            {
                statusSignaled = false;
            }

            Metadata.Status = status;
            Metadata.StatusUpdated = DateTime.Now;
        }

        private async Task SetWorkerReady()
        {
            TraceInfo("Setting worker to ready state");
            
            try
            {
                // Reports the cloud's current count plus one, because this worker becomes Ready
                // only in the finally block below.
                await AppHost.UpdateCloudAvailability(cloud.Configuration.BuildCloudId, cloud.GetAvailableWorkers() + 1);
            }
            catch (Exception ex)
            {
                TraceError("Error updating cloud availability while setting worker to ready state: {0}", ex.ToString());
            }
            finally
            {
                // Placed in finally, so a failed availability report never keeps the worker out of
                // Ready.
                SetStatus(WorkerStatus.Ready);

                TraceInfo("Worker is ready");
            }
        }

        /// <summary>
        /// LastError and LastException stay in the registry after the worker leaves Maintenance.
        /// With a null exception, the previous LastException is kept.
        /// </summary>
        private void EnableMaintenance(string message, Exception ex)
        {
            TraceInfo("Entering Maintenance mode.");

            TraceError("{0}", message);
            Metadata.LastError = message;

            if (ex != null)
            {
                TraceError("{0}", ex.ToString());
                Metadata.LastException = ex.ToString();
            }

            SetStatus(WorkerStatus.Maintenance);
        }

        private async Task CheckMaintenance()
        {
            if (!statusSignaled)
            {
                TraceInfo("Maintenance");

                maintenanceStarted = DateTime.UtcNow;
                statusSignaled = true;
            }

            // This await throws on cancellation and ends the loop at once. Otherwise each pass
            // sleeps ten seconds and then compares against the entry time, so a
            // MaintenanceBackoffTimeout of 60 reaches Recreate on about the sixth pass.
            await Task.Delay(TimeSpan.FromSeconds(10), _cancellationToken);
            if (DateTime.UtcNow >= maintenanceStarted.AddSeconds(AppSettings.MaintenanceBackoffTimeout))
            {
                SetStatus(WorkerStatus.Recreate);
            }
        }

        /// <summary>
        /// The worker name is prefixed first, then the message's own placeholders are filled from
        /// args, giving lines such as "[w1] Job 7 has started successfully.".
        /// </summary>
        private void TraceInfo(string message, params object[] args)
        {
            Trace.TraceInformation(String.Format("[{0}] {1}", workerName, message), args);
        }

        private void TraceError(string message, params object[] args)
        {
            Trace.TraceError(String.Format("[{0}] {1}", workerName, message), args);
        }
    }

    public class WorkerConfiguration
    {
        public WorkerConfiguration() { }
    }

    /// <summary>
    /// Every property reads or writes one value under this worker's registry key on each access.
    /// Nothing is cached, so any WorkerMetadata built for the same cloud id and name sees the same
    /// data.
    /// </summary>
    public class WorkerMetadata
    {
        /// <summary>
        /// Filled with the cloud id and worker name: cloud 5 and worker w1 give
        /// SOFTWARE\Landedex\Host Agent\Clouds\5\Metadata\w1 under HKEY_LOCAL_MACHINE.
        /// </summary>
        public const string WORKER_METADATA_KEY = @"SOFTWARE\Landedex\Host Agent\Clouds\{0}\Metadata\{1}";

        /// <summary>
        /// Mono keeps the registry in files and loses values when two threads (the worker loop and
        /// the cloud's availability checks) open the same key at once, so access is one at a time.
        /// </summary>
        private static readonly object registryLock = new object();

        private int buildCloudId;
        private string workerName;

        public WorkerStatus Status
        {
            get
            {
                var statusStr = (string)GetMetadata("Status");
                // The status is stored as the enum member name. A missing value means Create, and
                // a name that does not parse makes Enum.Parse throw.
                if (statusStr == null)
                    return WorkerStatus.Create;

                return (WorkerStatus)Enum.Parse(typeof(WorkerStatus), statusStr);
            }
            set
            {
                SetMetadata("Status", value.ToString());
            }
        }

        public DateTime StatusUpdated
        {
            get
            {
                // Written with DateTime.ToString() and read back with DateTime.Parse in the
                // current culture, so fractions of a second are lost. A missing value reads as
                // now, which gives a full timeout from that read.
                string updatedStr = (string)GetMetadata("StatusUpdated");
                if (updatedStr == null)
                    return DateTime.Now;

                return DateTime.Parse(updatedStr);
            }
            set
            {
                SetMetadata("StatusUpdated", value.ToString());
            }
        }

        public string WorkerId
        {
            get
            {
                return (string)GetMetadata("WorkerId");
            }
            set
            {
                SetMetadata("WorkerId", value);
            }
        }

        public int ProcessId
        {
            get
            {
                // Stored as an integer. It is 0 when absent, which the process cleanup treats as
                // no process.
                return (int)GetMetadata("ProcessId", 0);
            }
            set
            {
                SetMetadata("ProcessId", value);
            }
        }

        public string JobId
        {
            get
            {
                return (string)GetMetadata("JobId");
            }
            set
            {
                SetMetadata("JobId", value);
            }
        }

        public int JobTimeout
        {
            get
            {
                // There is no default here: a missing value unboxes null and throws, and the
                // exception reaches RunAsync's catch.
                return (int)GetMetadata("JobTimeout");
            }
            set
            {
                SetMetadata("JobTimeout", value);
            }
        }

        public string JobName
        {
            get
            {
                return (string)GetMetadata("JobName");
            }
            set
            {
                SetMetadata("JobName", value);
            }
        }

        public string LastError
        {
            get
            {
                return (string)GetMetadata("LastError");
            }
            set
            {
                SetMetadata("LastError", value);
            }
        }

        public string LastException
        {
            get
            {
                return (string)GetMetadata("LastException");
            }
            set
            {
                SetMetadata("LastException", value);
            }
        }

        public WorkerMetadata(int buildCloudId, string workerName)
        {
            this.buildCloudId = buildCloudId;
            this.workerName = workerName;
        }

        private object GetMetadata(string name, object defaultValue = null)
        {
            object value = null;

            // Opens the key read-only and returns the default while the key does not exist yet.
            lock (registryLock)
            using (var key = Registry.LocalMachine.OpenSubKey(GetRegKeyName(), false))
            {
                if (key != null)
                {
                    value = key.GetValue(name);
                }
            }

            return value ?? defaultValue;
        }

        private void SetMetadata(string name, object value)
        {
            lock (registryLock)
            using (var key = Registry.LocalMachine.CreateSubKey(GetRegKeyName()))
            {
                // CreateSubKey creates the key on first write. A null value removes the entry
                // without error if it is absent, so a later read returns the getter's default.
                if (value == null)
                {
                    key.DeleteValue(name, false);
                }
                else
                {
                    // int values are stored as DWORD and strings as string values, so the getters'
                    // casts match what was written.
                    key.SetValue(name, value);
                }
            }
        }

        public void Delete()
        {
            // Removes the key with all its values; a missing key is not an error. The next Status
            // read then returns Create.
            lock (registryLock)
                Registry.LocalMachine.DeleteSubKeyTree(GetRegKeyName(), false);
        }

        private string GetRegKeyName()
        {
            return String.Format(WORKER_METADATA_KEY, buildCloudId, workerName);
        }
    }
}
