/*
 * Drives one Hyper-V build VM through a status-driven loop: build it from configuration, wait for
 * the guest to report in through KVP items, take a job request, hand the job to the guest, watch
 * it finish, then delete and rebuild the VM. Start launches RunAsync, which on each pass reads
 * Metadata.Status and runs one step method. Step methods move the worker on by calling SetStatus,
 * so the status they set picks the next pass's step. Configuration holds what the next VM should
 * be, and Metadata records what the current VM was built with plus job and usage figures;
 * IsConfigurationChanged compares the two. Failures route through EnableMaintenance, and
 * cancelling the token from Delete ends the loop and tears the VM down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Landedex.Models;
using Landedex.Utilities;

namespace Landedex.HostAgent.HyperV
{
    public class Worker : IWorker
    {
        /// <summary>
        /// Supplies the build cloud id, the job start timeout, image paths and OS types, and the
        /// default VM settings read throughout the steps.
        /// </summary>
        private HyperVWorkerCloud cloud;

        /// <summary>
        /// Serializes Start and Delete around _started and the cancellation source, so only one of
        /// them decides whether a loop runs.
        /// </summary>
        private readonly object _startedLock = new object();
        /// <summary>
        /// These locks cover only reading the Metadata and Configuration references. Reads and
        /// writes of their properties on the returned objects happen outside any lock.
        /// </summary>
        private readonly object _metadataLock = new object();
        private readonly object _configurationLock = new object();

        private readonly string workerName;
       
        /// <summary>
        /// Created by Start, then cancelled and disposed by Delete. It stays null when Delete runs
        /// on a worker that was never started.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Passed to every awaited delay and Hyper-V call, so cancelling stops whichever step is
        /// currently waiting.
        /// </summary>
        private CancellationToken _cancellationToken;

        private readonly WorkerMetadata _metadata;
        private readonly WorkerConfiguration _configuration;

        /// <summary>
        /// Set once a step has logged its per-status message. SetStatus clears it on each real
        /// status change, so ReceiveJob logs "Ready" once per entry and CheckMaintenance restarts
        /// its backoff timer.
        /// </summary>
        private bool statusSignaled;

        /// <summary>
        /// UTC time at which the current maintenance spell began. CheckMaintenance stamps it on its
        /// first pass after the worker enters Maintenance.
        /// </summary>
        private DateTime maintenanceStarted;
       
        public string Name { get { return workerName; } }

        /// <summary>
        /// The field never changes after the constructor, so the lock only orders the read of the
        /// reference itself.
        /// </summary>
        public WorkerMetadata Metadata
        {
            get
            {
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
        /// Creates only in-memory state; nothing touches Hyper-V until Start runs the loop.
        /// </summary>
        public Worker(HyperVWorkerCloud cloud, string workerName)
        {
            this.cloud = cloud;

            this.workerName = workerName;
            
            // RunAsync reads this object's Status on its first pass, so whatever status it starts
            // with selects the first step.
            _metadata = new WorkerMetadata(cloud.Configuration.BuildCloudId, workerName);
            // Fields left at zero or empty count as unspecified for several comparisons in
            // IsConfigurationChanged.
            _configuration = new WorkerConfiguration();
        }

        #region Lifecycle
        /// <summary>
        /// True once Start has launched the loop, or once Delete has removed a worker that never
        /// started. Either way it stops a later Start from launching a loop.
        /// </summary>
        private bool _started;

        /// <summary>
        /// Launches the state loop at most once. Repeated calls only log "Already started".
        /// </summary>
        public void Start()
        {        
            TraceInfo("Start", workerName);
            
            lock (_startedLock)
            {
                if (!_started)
                {
                    // The token must be set before RunAsync runs, because the loop reads it
                    // straight away.
                    _cancellationTokenSource = new CancellationTokenSource();
                    _cancellationToken = _cancellationTokenSource.Token;

                    // RunAsync is not awaited. It runs on this thread until its first incomplete
                    // await and then continues on its own, so Start returns while the loop keeps
                    // going.
                    RunAsync();

                    _started = true;

                    TraceInfo("Started", workerName);
                    return;
                }
            }

            TraceInfo("Already started", workerName);
        }

        /// <summary>
        /// Runs one step per pass with no pause between passes; the waiting happens inside the
        /// steps, in KVP polling, request timeouts, job deadlines and maintenance ticks. An
        /// OperationCanceledException ends the loop after Terminate. This includes the
        /// TaskCanceledException thrown by a delay on the cancelled token. Any other exception puts
        /// the worker in Maintenance, and the loop carries on.
        /// </summary>
        private async Task RunAsync()
        {
            TraceInfo("Run", workerName);            

            while (true)
            {           
                try
                {
                    // Checked on every pass, so a cancellation that lands while a step is working
                    // without awaiting the token still ends the loop before the next step.
                    _cancellationToken.ThrowIfCancellationRequested();

                    // Create builds the VM, and Creating waits for the guest to report in. Ready
                    // waits for a job, StartingJob waits for it to start, and Busy waits for it to
                    // finish. Recreate deletes the VM and goes to Create. Off deletes the VM and
                    // parks the worker in Maintenance.
                    switch (Metadata.Status)
                    {
                        case WorkerStatus.Create:
                            await CreateWorker();
                            break;

                        case WorkerStatus.Creating:
                            await EnsureWorkerStarted();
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

                        // Any status without a case, Reserved among them, is treated as an error.
                        // ReceiveJob checks for Reserved itself after its wait times out.
                        default:                            
                            EnableMaintenance("Unknown status: " + Metadata.Status, null);
                            break;
                    }
                }
                catch (OperationCanceledException ex)
                {
                    TraceError("Terminating worker state loop: {0}", ex.Message);
                    // Terminate logs and swallows its own failures, so the break is always
                    // reached.
                    await Terminate();
                    break;
                }
                catch (Exception ex)
                {
                    TraceError("Global unhandled RunAsync error: {0}", ex.ToString());
                    // The loop keeps running. CheckMaintenance then waits out the backoff before
                    // moving to Recreate.
                    EnableMaintenance("Global unhandled RunAsync error", ex);
                }
            }
        }

        /// <summary>
        /// For a running loop, this only cancels it, and the loop's cancellation handler then calls
        /// Terminate. For a worker that was never started, it removes the VM and metadata directly.
        /// A second Delete on a never-started worker finds _started true with a null source, so it
        /// only logs.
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
                        // Cancel has to come before Dispose, since calling Cancel on a disposed
                        // source throws ObjectDisposedException.
                        _cancellationTokenSource.Cancel();
                        _cancellationTokenSource.Dispose();

                        TraceInfo("Cancellation of Run() loop initiated.");
                    }
                    else
                    {
                        TraceInfo("Cannot delete already terminated worker.");
                    }

                    return;
                }

                // Marking the worker as started blocks a later Start from launching a loop for a
                // worker that is being removed.
                _started = true;
                // Terminate is not awaited. It runs until its first incomplete await and then
                // finishes in the background after the lock is released.
                Terminate();
                TraceInfo("Worker was not started - just remove it from the underlying cloud.");
            }
        }

        public bool IsReady()
        {
            return Metadata.Status == WorkerStatus.Ready;
        }

        /// <summary>
        /// Marks the worker Reserved and returns its WorkerId. If no job request arrives before
        /// ReceiveJob's current 10-second wait ends, that method sees Reserved and rebuilds the VM.
        /// </summary>
        public string Reserve()
        {
            Metadata.Status = WorkerStatus.Reserved;
            return Metadata.WorkerId;
        }

        /// <summary>
        /// Removes the VM, then its directory, then the metadata.
        /// </summary>
        private async Task Terminate()
        {
            TraceInfo("Terminating worker");

            try
            {
                // A failed VM delete does not throw here: DeleteWorkerInternal switches the worker
                // to Maintenance and returns, and the metadata is still deleted afterwards.
                await DeleteWorkerInternal();

                TraceInfo("Delete metadata");
                Metadata.Delete();

                TraceInfo("Worker terminated");
            }
            catch (Exception ex)
            {
                TraceError("Error terminating worker: {0}", ex.ToString());
            }
        }
        #endregion

        /// <summary>
        /// Snapshots Configuration into Metadata and resets usage figures. It then builds the VM,
        /// waits for Ubuntu guests to report OSName, and writes the worker id and network settings
        /// as KVP items. On success the worker moves to Creating. A failed build goes to
        /// Maintenance, and a guest that never reports in is either rebuilt or reverted.
        /// </summary>
        private async Task CreateWorker()
        {
            // Each build gets a new id. ReceiveJob listens for requests by this id, and the guest
            // receives it through KVP below.
            Metadata.WorkerId = Guid.NewGuid().ToString("N");
            // This is the snapshot of the settings the VM is built from, and
            // IsConfigurationChanged compares later Configuration values against it.
            Metadata.Preheated = Configuration.Preheated;
            Metadata.Generation = Configuration.Generation;
            Metadata.RamMB = Configuration.RamMB;
            Metadata.CpuCount = Configuration.CpuCount;
            Metadata.NestedVirtualizationEnabled = Configuration.NestedVirtualizationEnabled;
            Metadata.ImagePath = Configuration.ImagePath;
            Metadata.ImageOsType = Configuration.ImageOsType;
            Metadata.ImageDirectory = Configuration.ImageDirectory;
            Metadata.WorkerDirectory = Configuration.WorkerDirectory;
            Metadata.MaxIOPS = Configuration.MaxIOPS;
            Metadata.MaxRamMB = Configuration.MaxRamMB;
            Metadata.NetworkVlan = Configuration.NetworkVlan;
            Metadata.VmqEnabled = Configuration.VmqEnabled;            
            Metadata.DisableNetbios = Configuration.DisableNetbios;
            Metadata.MacAddressSpoofingEnabled = Configuration.MacAddressSpoofingEnabled;
            Metadata.NetworkSwitchName = Configuration.NetworkSwitchName;
            Metadata.IpAddress = Configuration.IpAddress;
            Metadata.SubnetMask = Configuration.SubnetMask;
            Metadata.DefaultGateway = Configuration.DefaultGateway;
            Metadata.DnsServerPrimary = Configuration.DnsServerPrimary;
            Metadata.DnsServerSecondary = Configuration.DnsServerSecondary;

            // Usage figures restart at zero for each build. PollPerformanceCounters uses
            // SampleCounter as the divisor of its running averages.
            Metadata.SampleCounter = 0;
 
            Metadata.NetworkReceivedBytesTotal = 0;
            Metadata.NetworkReceivedBytesSecAvg = 0;
            Metadata.NetworkReceivedBytesSecMax = 0;
            Metadata.NetworkSentBytesTotal = 0;
            Metadata.NetworkSentBytesSecAvg = 0;
            Metadata.NetworkSentBytesSecMax = 0;

            Metadata.DiskSizeBytesTotal = 0;

            Metadata.DiskReadBytesTotal = 0;
            Metadata.DiskReadBytesSecMax = 0;
            Metadata.DiskReadBytesSecAvg = 0;
            Metadata.DiskReadIopsMax = 0;
            Metadata.DiskReadIopsAvg = 0;

            Metadata.DiskWriteBytesTotal = 0;
            Metadata.DiskWriteBytesSecMax = 0;
            Metadata.DiskWriteBytesSecAvg = 0;
            Metadata.DiskWriteIopsMax = 0;
            Metadata.DiskWriteIopsAvg = 0;

            Metadata.CpuGuestRunTimeAvg = 0;

            Metadata.MemoryGuestVisibleMbytesAvg = 0;
            Metadata.MemoryGuestVisibleMbytesMax = 0;
            Metadata.MemoryPressureAvg = 0;
            Metadata.MemoryPressureMax = 0;

            // A non-preheated worker builds no VM while idle; it goes straight to Ready and waits
            // for a request. ReceiveJob then sets CreateIdleWorker and sends it back here to build
            // a VM for that job. Preheated builds and job-triggered builds both continue below.
            if (!Configuration.Preheated && !Metadata.CreateIdleWorker)
            {
                TraceInfo("Non-preheated worker has not been created - transitioning to Ready state.");
                await SetWorkerReady();
                return;
            }

            TraceInfo("Create worker");            

            try
            {
                TraceInfo("Creating virtual machine");

                int guestKvpMemoryMB = 0;
                string imagePath = Configuration.ImagePath;
                if (!Path.IsPathRooted(imagePath))
                {
                    imagePath = Path.Combine(Configuration.ImageDirectory, Configuration.ImagePath);
                }

                // A cancellation during the build is caught below like any other failure and leads
                // to Maintenance. The loop's cancellation check on the next pass then ends the
                // loop.
                await HyperVUtility.CreateVirtualMachine(workerName, Configuration.Generation, Configuration.RamMB,
                    Configuration.CpuCount, Configuration.NestedVirtualizationEnabled, imagePath,
                    guestKvpMemoryMB, Configuration.VmqEnabled, Configuration.NetworkVlan, Configuration.NetworkSwitchName,
                    Configuration.MacAddressSpoofingEnabled, Configuration.WorkerDirectory, Configuration.MaxIOPS, Configuration.MaxRamMB, _cancellationToken);
            }
            catch (Exception ex)
            {
                EnableMaintenance("Cannot create worker VM", ex);
                return;
            }

            try
            {
                // For Ubuntu images, the guest must report OSName=Ubuntu through KVP before the
                // items below are written. Other OS types go straight to writing them.
                if (Configuration.ImageOsType == "Ubuntu")
                {
                    TraceInfo("Waiting for Ubuntu KVP service");

                    bool kvpReady = false;
                    TaskCompletionSource<bool> tscJobFinished = null;

                    // For a job-triggered or custom build, the job's finish is raced against each
                    // poll, so a job that ends elsewhere stops the wait early.
                    if (Metadata.CustomImage || Metadata.CreateIdleWorker)
                    {
                        tscJobFinished = AppHost.JobFinished(Metadata.JobId, _cancellationToken);
                    }

                    // With a job start timeout of 300 seconds, this allows up to about 300
                    // one-second polls.
                    DateTime expiryTime = DateTime.Now.AddSeconds(cloud.GetJobStartTimeout());
                    while (DateTime.Now < expiryTime)
                    {
                        try
                        {
                            // A failed read counts as not ready and is retried after the next
                            // one-second wait.
                            var kvpItems = HyperVUtility.GetVMAddedKVPItems(workerName);
                            if (kvpItems.ContainsKey("OSName") && kvpItems["OSName"] == "Ubuntu")
                            {
                                TraceInfo("Ubuntu KVP service is ready");
                                kvpReady = true;
                                break;
                            }
                        }
                        catch
                        {

                        }

                        var tasks = new List<Task>()
                        {
                            Task.Delay(TimeSpan.FromSeconds(1), _cancellationToken)
                        };

                        if (tscJobFinished != null)
                        {
                            tasks.Add(tscJobFinished.Task);
                        }

                        // Waits one second or until the job finishes, whichever comes first. The
                        // delay throws if the worker is cancelled.
                        var finishedTask = await Task.WhenAny(tasks.ToArray());
                        if (tscJobFinished != null && finishedTask == tscJobFinished.Task)
                        {
                            TraceInfo("Job finished before non-preheated worker's KVP started");
                            break;
                        }
                    }

                    if (kvpReady)
                    {
                        TraceInfo("Ubuntu guest KVP service started.");
                    }
                    else
                    {
                        // For a job-specific build, the job-finished source is completed if
                        // nothing else has completed it. The configuration is then reset to cloud
                        // defaults and the VM rebuilt.
                        if (Metadata.CustomImage || Metadata.CreateIdleWorker)
                        {
                            TraceInfo("Ubuntu guest KVP service has not started (custom image or non-preheated mode).");

                            if (tscJobFinished != null && !tscJobFinished.Task.IsCompleted)
                            {
                                tscJobFinished.SetResult(false);
                            }

                            RevertToDefaultWorker();
                        }
                        else
                        {
                            TraceInfo("Ubuntu guest KVP service has not started.");

                            // A plain preheated build whose guest never reported in is simply
                            // rebuilt.
                            SetStatus(WorkerStatus.Recreate);
                        }

                        return;
                    }
                }

                TraceInfo("Sending 'WorkerId' and NIC parameters to virtual machine through KVP");
                // These items go into the VM's KVP store: the worker id and service URL, plus
                // either the static network settings or DynamicIP=true.
                var keyItems = new Dictionary<string, string>()
                {
                    { "WorkerId", Metadata.WorkerId },
                    { "LandeDexUrl", AppSettings.LandeDexUrl }
                };

                // A non-empty IpAddress selects static addressing and sends the mask, gateway and
                // primary DNS. The secondary DNS is sent only when it is set.
                if (!string.IsNullOrEmpty(Configuration.IpAddress))
                {
                    keyItems["NetworkIpAddress"] = Configuration.IpAddress;
                    keyItems["NetworkSubnetMask"] = Configuration.SubnetMask;
                    keyItems["NetworkDefaultGateway"] = Configuration.DefaultGateway;
                    keyItems["NetworkDnsServerPrimary"] = Configuration.DnsServerPrimary;

                    if (!string.IsNullOrEmpty(Configuration.DnsServerSecondary))
                    {
                        keyItems["NetworkDnsServerSecondary"] = Configuration.DnsServerSecondary;
                    }

                    // bool.ToString writes "True" or "False".
                    keyItems["NetworkDisableNetbios"] = Configuration.DisableNetbios.ToString();
                }
                else
                {
                    keyItems["DynamicIP"] = "true";
                }

                HyperVUtility.AddKVPItems(workerName, keyItems);
            }
            catch (Exception ex)
            {
                EnableMaintenance("Error sending 'WorkerId' and NIC parameters KVP item to worker VM", ex);
                return;
            }

            // Creating hands control to EnsureWorkerStarted, which waits for the guest's
            // WorkerStarted item.
            SetStatus(WorkerStatus.Creating);
        }

        /// <summary>
        /// Polls the VM's KVP items once a second for WorkerStarted=true until the job start
        /// timeout. After a start, it applies any IOPS cap. A job-specific build then has its job
        /// handed over at once, and any other build becomes Ready. Without a start, a job-specific
        /// build is reverted to defaults and any other build is rebuilt.
        /// </summary>
        private async Task EnsureWorkerStarted()
        {
            TraceInfo("Waiting for {0} seconds while created worker is online...", cloud.GetJobStartTimeout());

            bool workerStarted = false;
            TaskCompletionSource<bool> tscJobFinished = null;

            if (Metadata.CustomImage || Metadata.CreateIdleWorker)
            {
                tscJobFinished = AppHost.JobFinished(Metadata.JobId, _cancellationToken);
            }

            // The deadline counts from entry into this method, not from StatusUpdated, so each
            // entry waits the full timeout.
            DateTime expiryTime = DateTime.Now.AddSeconds(cloud.GetJobStartTimeout());
            while (DateTime.Now < expiryTime)
            {
                // Unlike the poll in CreateWorker, a failed read here is not caught. It reaches
                // RunAsync, which puts the worker in Maintenance.
                Dictionary<string, string> kvpItems = null;

                // Ubuntu guests are read with the Linux variant of the KVP reader. The value below
                // is compared case-insensitively, so "True" and "true" both count.
                if (Configuration.ImageOsType == "Ubuntu")
                {
                    kvpItems = HyperVUtility.GetLinuxVMAddedKVPItems(workerName);
                }
                else
                {
                    kvpItems = HyperVUtility.GetVMAddedKVPItems(workerName);
                }

                if (kvpItems.ContainsKey("WorkerStarted") && kvpItems["WorkerStarted"].Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    TraceInfo("Received KVP item that worker has started");
                    workerStarted = true;
                    break;
                }

                var tasks = new List<Task>()
                    {
                        Task.Delay(TimeSpan.FromSeconds(1), _cancellationToken)
                    };

                if (tscJobFinished != null)
                {
                    tasks.Add(tscJobFinished.Task);
                }

                var finishedTask = await Task.WhenAny(tasks.ToArray());
                if (tscJobFinished != null && finishedTask == tscJobFinished.Task)
                {
                    TraceInfo("Job finished before non-preheated worker started");
                    break;
                }
            }

            if (workerStarted)
            {
                // The IOPS cap is applied only after the guest reports in. A failure is logged and
                // the job still goes ahead.
                if (Metadata.MaxIOPS > 0)
                {
                    Trace.TraceInformation("Updating virtual machine disk IOPS to {0}", Metadata.MaxIOPS);

                    try
                    {
                        await HyperVUtility.UpdateVirtualMachineIOPS(workerName, Metadata.MaxIOPS, _cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        TraceError("Cannot update virtual machine IOPS: {0}", ex.ToString());
                    }
                }

                // A job-triggered or custom build already has its job waiting, so it is handed
                // over here instead of passing through Ready.
                if (Metadata.CustomImage || Metadata.CreateIdleWorker)
                {               
                    try
                    {
                        // The job is assigned to this worker id on the server before the guest is
                        // told through KVP to start it.
                        await AppHost.AssignWorkerToBuildJob(Metadata.JobId, cloud.Configuration.BuildCloudId, Metadata.WorkerId);

                        TraceInfo("Sending 'StartJob' to virtual machine through KVP");
                        HyperVUtility.AddKVPItems(workerName, new Dictionary<string, string>()
                        {
                            { "StartJob", "true" }
                        });

                        // In simulation mode, AppHost is also asked to start the job for this
                        // worker.
                        if (AppSettings.SimulationMode)
                        {
                            await AppHost.StartHyperVBuildWorkerJob(Metadata.WorkerId, Metadata.JobId);
                        }

                        SetStatus(WorkerStatus.StartingJob);
                    }
                    catch (Exception ex)
                    {
                        TraceError("Error starting worker job: {0}", ex.Message);

                        if (tscJobFinished != null && !tscJobFinished.Task.IsCompleted)
                        {
                            tscJobFinished.SetResult(false);
                        }

                        RevertToDefaultWorker();
                    }
                }
                else
                {
                    await SetWorkerReady();
                }
            }
            else
            {
                // The job-finished source is completed before reverting, so no listener is left
                // pending for this job.
                if (Metadata.CustomImage || Metadata.CreateIdleWorker)
                {
                    TraceError("Worker VM has not started (custom image or non-preheated mode).");

                    if (tscJobFinished != null && !tscJobFinished.Task.IsCompleted)
                    {
                        tscJobFinished.SetResult(false);
                    }

                    RevertToDefaultWorker();
                }
                else
                {
                    TraceError("Worker VM has not started.");

                    SetStatus(WorkerStatus.Recreate);
                }
            }
        }

        /// <summary>
        /// Waits up to 10 seconds for a job request addressed to this WorkerId. A request creates a
        /// VM for a non-preheated worker, rebuilds a preheated VM that doesn't match, or hands the
        /// job to a matching VM. Without a request, the VM is rebuilt only when the configuration
        /// changed or the worker was Reserved. Otherwise the method returns, and the loop calls it
        /// again.
        /// </summary>
        private async Task ReceiveJob()
        {
            if (!statusSignaled)
            {       
                TraceInfo("Ready");
                statusSignaled = true;
            }
            
            var tscRequestReceived = AppHost.JobRequestReceived(Metadata.WorkerId, _cancellationToken);

            // The 10-second timeout sets how often configuration changes and reservations are
            // noticed while the worker is idle.
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(10), _cancellationToken);
            var requestReceivedTask = tscRequestReceived.Task;

            var finishedTask = await Task.WhenAny(new Task[] { requestReceivedTask, timeoutTask });
            if (finishedTask == requestReceivedTask)
            {
                var request = requestReceivedTask.Result;

                string jobId = request.JobId;
                int jobTimeout = request.JobTimeout;
                string jobName = request.JobName;
                string imageName = request.ImageName;
                string workerConfig = request.WorkerConfig;

                TraceInfo("Received job message: JobId={0}, JobName={1}, JobTimeout={2}, ImageName={3}",
                    jobId, jobName, jobTimeout, imageName);

                // Job details are stored before branching, so each path carries them into later
                // steps.
                Metadata.JobId = jobId;
                Metadata.JobTimeout = jobTimeout;
                Metadata.JobName = jobName;
                Metadata.MaxDiskSizeQuotaMb = request.MaxDiskSizeMb;
                Metadata.MaxIncomingTrafficQuotaMb = request.MaxIncomingTrafficMb;
                Metadata.MaxOutgoingTrafficQuotaMb = request.MaxOutgoingTrafficMb;                

                string assignedImagePath = null;
                string assignedImageOsType = null;
                // Images are looked up only when a name is given. Without a name,
                // assignedImagePath stays null and no image change is detected.
                if (!string.IsNullOrEmpty(imageName))
                {
                    assignedImagePath = cloud.GetImagePath(imageName);
                    assignedImageOsType = cloud.GetImageOsType(imageName);
                }

                // A non-preheated worker has no VM yet, because CreateWorker skipped it.
                // CreateIdleWorker makes the next CreateWorker build one for this job.
                if (!Configuration.Preheated)
                {
                    Metadata.CreateIdleWorker = true;

                    if (!string.IsNullOrEmpty(imageName))
                    {
                        Configuration.ImagePath = cloud.GetImagePath(imageName);
                        Configuration.ImageOsType = cloud.GetImageOsType(imageName);
                    }

                    TraceInfo("A new {0} job has been assigned to idle worker. Creating worker...", jobName);
                    SetStatus(WorkerStatus.Create);
                }
                else if ((assignedImagePath != null && !assignedImagePath.Equals(Metadata.ImagePath, StringComparison.OrdinalIgnoreCase)) || !string.IsNullOrEmpty(workerConfig))
                {
                    // The preheated VM does not match the request: either the image differs from
                    // the one it was built with (compared case-insensitively), or a workerConfig
                    // string was given. CustomImage marks the build as job-specific so it is
                    // reverted to defaults after the job.
                    Metadata.CustomImage = true;

                    // The image is switched only when both the path and the OS type resolved.
                    if (assignedImagePath != null && assignedImageOsType != null)
                    {
                        Configuration.ImagePath = assignedImagePath;
                        Configuration.ImageOsType = assignedImageOsType;
                    }

                    if (!string.IsNullOrEmpty(workerConfig))
                    {
                        // workerConfig holds Name=Value entries split on ',' or ';'. For example,
                        // "CpuCount=4;NestedVirtualizationEnabled=true" sets CpuCount to 4 and
                        // NestedVirtualizationEnabled to true. Entries are trimmed only at their
                        // ends, so "CpuCount = 4" yields the name "CpuCount " and is ignored.
                        var propertyKeyValuePairs = workerConfig.Split(new char[] { ',', ';' }).Select(p => p.Trim().Split(new char[] { '=' }));
                        foreach (var pair in propertyKeyValuePairs)
                        {
                            // Property names match case-sensitively, unknown names are ignored,
                            // and WorkerDirectory cannot be overridden. A known name without '=',
                            // or a value that bool.Parse or int.Parse rejects, throws, and
                            // RunAsync then puts the worker in Maintenance.
                            var prop = typeof(WorkerConfiguration).GetProperty(pair[0]);
                            if (prop != null && prop.Name != "WorkerDirectory")
                            {
                                // Properties whose type is neither bool nor int receive the raw
                                // string.
                                object val = pair[1];

                                if (prop.PropertyType == typeof(bool))
                                {
                                    val = bool.Parse(pair[1]);
                                }
                                else if (prop.PropertyType == typeof(int))
                                {
                                    val = int.Parse(pair[1]);
                                }

                                prop.SetValue(Configuration, val);
                            }
                        }
                    }

                    TraceInfo("Custom worker image/config has been supplied: {0}. Re-creating worker...", imageName);
                    SetStatus(WorkerStatus.Recreate);
                }
                else
                {            
                    // The preheated VM matches the request, so the job goes straight to it.
                    try
                    {
                        await AppHost.AssignWorkerToBuildJob(Metadata.JobId, cloud.Configuration.BuildCloudId, Metadata.WorkerId);

                        TraceInfo("Sending 'StartJob' to virtual machine through KVP");
                        HyperVUtility.AddKVPItems(workerName, new Dictionary<string, string>()
                        {
                            { "StartJob", "true" }
                        });

                        if (AppSettings.SimulationMode)
                        {
                            await AppHost.StartHyperVBuildWorkerJob(Metadata.WorkerId, Metadata.JobId);
                        }

                        SetStatus(WorkerStatus.StartingJob);
                    }
                    catch (Exception ex)
                    {
                        TraceError("Error starting worker job via KVP: {0}", ex.Message);

                        // If the handover fails, the VM is rebuilt rather than the worker entering
                        // Maintenance.
                        SetStatus(WorkerStatus.Recreate);
                    }
                }
            }
            else if (IsConfigurationChanged())
            {
                TraceInfo("Worker configuration changed. Re-creating worker...");

                // The unused request source is completed with null before the status changes.
                if (!tscRequestReceived.Task.IsCompleted)
                {
                    tscRequestReceived.SetResult(null);
                }

                SetStatus(WorkerStatus.Recreate);
            }
            else if (Metadata.Status == WorkerStatus.Reserved)
            {
                // Reserved is seen here only after a timeout with no request. A request that
                // arrives after a reservation takes the request path above.
                TraceInfo("Job not received, but worker was in Reserved state. Re-creating worker...");

                if (!tscRequestReceived.Task.IsCompleted)
                {
                    tscRequestReceived.SetResult(null);
                }

                SetStatus(WorkerStatus.Recreate);
            }
        }

        /// <summary>
        /// Waits for a job-started signal, a job-finished signal, or the rest of the start window
        /// measured from StatusUpdated. A start moves the worker to Busy. A finish, or a timeout
        /// resolved by asking the server for the job status, ends in a revert or a rebuild.
        /// </summary>
        private async Task EnsureJobStarted()
        {
            TraceInfo("Waiting worker for {0} seconds to start a job...", cloud.GetJobStartTimeout());

            var jobId = Metadata.JobId;

            // This is the remaining part of the start window. For example, a 300-second timeout
            // with StartingJob set 120 seconds ago leaves 180,000 ms. A window already past gives
            // 0, so the delay completes at once and the server is asked directly.
            var elapsedTime = ((Metadata.StatusUpdated.AddSeconds(cloud.GetJobStartTimeout())) - DateTime.Now);
            int checkInterval = elapsedTime.TotalMilliseconds > 0 ? Convert.ToInt32(elapsedTime.TotalMilliseconds) : 0;

            var tscJobStarted = AppHost.JobStarted(jobId, _cancellationToken);
            var tscJobFinished = AppHost.JobFinished(jobId, _cancellationToken);

            var jobStartedTask = tscJobStarted.Task;
            var jobFinishedTask = tscJobFinished.Task;
            var timeoutTask = Task.Delay(checkInterval, _cancellationToken);

            var finishedTask = await Task.WhenAny(new Task[] { jobStartedTask, jobFinishedTask, timeoutTask });
            if (finishedTask == jobStartedTask)
            {
                TraceInfo("Job {0} has started successfully.", jobId);
                
                SetStatus(WorkerStatus.Busy);
            }
            else if (finishedTask == jobFinishedTask)
            {
                TraceInfo("Job {0} has finished within check interval.", jobId);

                // The unused started source is completed with false.
                if (!tscJobStarted.Task.IsCompleted)
                {
                    tscJobStarted.SetResult(false);
                }

                if (Metadata.CustomImage || Metadata.CreateIdleWorker)
                {
                    RevertToDefaultWorker();
                }
                else
                {
                    SetStatus(WorkerStatus.Recreate);
                }
            }
            else
            {
                // After a timeout, the server's job status decides. "running" counts as started,
                // and anything else but "queued" counts as finished. "queued" means the guest
                // never picked the job up. A failed status read leaves "queued", so it is treated
                // as not started.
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

                if (jobStatus == "running")
                {
                    TraceInfo("Job {0} has started successfully (after checking job status).", jobId);

                    if (!tscJobStarted.Task.IsCompleted)
                    {
                        tscJobStarted.SetResult(false);
                    }

                    SetStatus(WorkerStatus.Busy);
                }
                else if (jobStatus != "queued")
                {
                    TraceInfo("Job {0} has finished within check interval (after checking job status). Reverting worker...", jobId);

                    if (!tscJobStarted.Task.IsCompleted)
                    {
                        tscJobStarted.SetResult(false);
                    }

                    if (!tscJobFinished.Task.IsCompleted)
                    {
                        tscJobFinished.SetResult(false);
                    }

                    if (Metadata.CustomImage || Metadata.CreateIdleWorker)
                    {
                        RevertToDefaultWorker();
                    }
                    else
                    {
                        SetStatus(WorkerStatus.Recreate);
                    }
                }
                else
                {
                    TraceError("Guest OS has not started job {0} in {1} seconds. Re-creating worker...", jobId, cloud.GetJobStartTimeout());

                    if (!tscJobStarted.Task.IsCompleted)
                    {
                        tscJobStarted.SetResult(false);
                    }

                    if (!tscJobFinished.Task.IsCompleted)
                    {
                        tscJobFinished.SetResult(false);
                    }

                    if (Metadata.CustomImage || Metadata.CreateIdleWorker)
                    {
                        RevertToDefaultWorker();
                    }
                    else
                    {
                        SetStatus(WorkerStatus.Recreate);
                    }
                }
            }
        }

        /// <summary>
        /// Waits up to the job timeout plus one minute from the moment the worker became Busy,
        /// sampling performance counters meanwhile. It then sends the usage figures and rebuilds
        /// the VM.
        /// </summary>
        private async Task EnsureJobFinished()
        {
            var jobId = Metadata.JobId;
            var jobTimeout = Metadata.JobTimeout;

            // For example, a JobTimeout of 60 with Busy set 10 minutes ago leaves 51 minutes. A
            // deadline already past skips the wait entirely.
            var elapsedTime = Metadata.StatusUpdated.AddMinutes(jobTimeout + 1) - DateTime.Now;

            TraceInfo("Ensure job {0} has finished in {1} minutes...", jobId, jobTimeout);

            var countersCancellationTokenSource = new CancellationTokenSource();
            // The poller runs on the thread pool with its own token, separate from the worker's,
            // and is cancelled below once the job is over. It is not awaited.
            var countersPoller = Task.Run(() => PollPerformanceCounters(countersCancellationTokenSource.Token));

            if (elapsedTime.TotalMilliseconds > 0)
            {
                var tscJobFinished = AppHost.JobFinished(jobId, _cancellationToken);

                var jobFinishedTask = tscJobFinished.Task;
                var timeoutTask = Task.Delay(elapsedTime, _cancellationToken);

                var finishedTask = await Task.WhenAny(new Task[] { jobFinishedTask, timeoutTask });
                if (finishedTask == jobFinishedTask)
                {
                    TraceInfo("Job {0} has finished. Reverting worker...", jobId);
                }
                else
                {
                    TraceError("Job {0} has not finished in {1} minutes. Reverting worker...", jobId, jobTimeout);

                    if (!tscJobFinished.Task.IsCompleted)
                    {
                        tscJobFinished.SetResult(false);
                    }
                }
            }

            // Cancelling only asks the poller to stop at its next loop check. The figures sent
            // next are whatever Metadata holds at this moment.
            countersCancellationTokenSource.Cancel();
            await SendJobPerformanceCounters();

            // Every job ends in a rebuild. Job-specific builds first have their configuration
            // reset to cloud defaults.
            if (Metadata.CustomImage || Metadata.CreateIdleWorker)
            {
                RevertToDefaultWorker();
            }
            else
            {
                SetStatus(WorkerStatus.Recreate);
            }
        }

        /// <summary>
        /// Restores the image, CPU count, nesting, RAM, maximum RAM and MAC spoofing from the
        /// cloud's settings, clears both job-specific flags, and rebuilds. Fields not listed here,
        /// such as IOPS, generation or network addressing, keep their current values, including any
        /// set from a workerConfig string.
        /// </summary>
        private void RevertToDefaultWorker()
        {
            Configuration.ImagePath = cloud.GetDefaultImagePath();
            Configuration.ImageOsType = cloud.GetDefaultImageOsType();
            Configuration.CpuCount = cloud.HyperVSettings.VmConfiguration.CpuCores;
            Configuration.NestedVirtualizationEnabled = cloud.HyperVSettings.VmConfiguration.NestedVirtualizationEnabled;
            Configuration.RamMB = cloud.HyperVSettings.VmConfiguration.RamMB;
            // A MaxRamMB left unset in the cloud's VM settings becomes 0.
            Configuration.MaxRamMB = cloud.HyperVSettings.VmConfiguration.MaxRamMB.HasValue ? cloud.HyperVSettings.VmConfiguration.MaxRamMB.Value : 0;
            Configuration.MacAddressSpoofingEnabled = cloud.HyperVSettings.Networking.MacAddressSpoofingEnabled;

            Metadata.CustomImage = false;
            Metadata.CreateIdleWorker = false;

            SetStatus(WorkerStatus.Recreate);
        }

        /// <summary>
        /// Off deletes the VM and its directory and parks the worker in Maintenance.
        /// CheckMaintenance later moves it to Recreate after the backoff.
        /// </summary>
        private async Task TurnOffWorker()
        {
            await DeleteWorkerInternal();

            SetStatus(WorkerStatus.Maintenance);
        }

        /// <summary>
        /// Create builds the new VM under the same workerName and WorkerDirectory, so the old VM
        /// and directory are removed first.
        /// </summary>
        private async Task RecreateWorker()
        {
            await DeleteWorkerInternal();

            SetStatus(WorkerStatus.Create);
        }

        /// <summary>
        /// Deletes the VM, then its directory. A failure at either step puts the worker in
        /// Maintenance without throwing.
        /// </summary>
        private async Task DeleteWorkerInternal()
        {
            TraceInfo("Delete worker VM from Hyper-V");

            try
            {
                TraceInfo("Deleting virtual machine");
                // After cancellation the worker token is already cancelled, so an uncancellable
                // token is passed instead. This way the delete that Terminate runs during shutdown
                // is not handed a cancelled token.
                await HyperVUtility.DeleteVirtualMachine(workerName, _cancellationToken.IsCancellationRequested ? CancellationToken.None : _cancellationToken);
            }
            catch (Exception ex)
            {
                EnableMaintenance("Error deleting VM", ex);
                // A failed VM delete leaves the directory in place.
                return;
            }

            try
            {
                if (Directory.Exists(Configuration.WorkerDirectory))
                {
                    TraceInfo("Deleting virtual machine worker directory");
                    // The recursive delete removes the disk image and everything else under
                    // WorkerDirectory.
                    Directory.Delete(Configuration.WorkerDirectory, true);
                }
            }
            catch (Exception ex)
            {
                EnableMaintenance("Error deleting virtual machine worker directory", ex);
            }
        }

        /// <summary>
        /// Returns true when Configuration differs from the snapshot taken at the last build. A
        /// value of 0 for CpuCount, RamMB or NetworkVlan, and an empty ImagePath, ImageDirectory,
        /// WorkerDirectory or NetworkSwitchName, match anything. For example, CpuCount 0 against a
        /// built 2 is no change, while 4 against 2 is a change. All other fields must match
        /// exactly, so a null IpAddress against an empty one counts as a change. ImageOsType is not
        /// compared.
        /// </summary>
        private bool IsConfigurationChanged()
        {
            return !(
                ((Configuration.CpuCount == 0 || (Configuration.CpuCount == Metadata.CpuCount))) &&
                ((Configuration.NestedVirtualizationEnabled == Metadata.NestedVirtualizationEnabled)) &&
                ((Configuration.Generation == Metadata.Generation)) &&
                ((Configuration.RamMB == 0 || (Configuration.RamMB == Metadata.RamMB))) &&
                ((Configuration.NetworkVlan == 0 || (Configuration.NetworkVlan == Metadata.NetworkVlan))) &&
                ((Configuration.MaxIOPS == Metadata.MaxIOPS)) &&
                ((Configuration.MaxRamMB == Metadata.MaxRamMB)) &&
                ((Configuration.Preheated == Metadata.Preheated)) &&
                ((Configuration.VmqEnabled == Metadata.VmqEnabled)) &&
                ((Configuration.DisableNetbios == Metadata.DisableNetbios)) &&
                ((Configuration.MacAddressSpoofingEnabled == Metadata.MacAddressSpoofingEnabled)) &&
                ((string.IsNullOrEmpty(Configuration.ImagePath) || Configuration.ImagePath == Metadata.ImagePath)) &&
                ((string.IsNullOrEmpty(Configuration.ImageDirectory) || Configuration.ImageDirectory == Metadata.ImageDirectory)) &&
                ((string.IsNullOrEmpty(Configuration.WorkerDirectory) || Configuration.WorkerDirectory == Metadata.WorkerDirectory)) &&
                ((string.IsNullOrEmpty(Configuration.NetworkSwitchName) || Configuration.NetworkSwitchName == Metadata.NetworkSwitchName)) &&                
                ((Configuration.IpAddress == Metadata.IpAddress)) &&
                ((Configuration.SubnetMask == Metadata.SubnetMask)) &&
                ((Configuration.DefaultGateway == Metadata.DefaultGateway)) &&
                ((Configuration.DnsServerPrimary == Metadata.DnsServerPrimary)) &&
                ((Configuration.DnsServerSecondary == Metadata.DnsServerSecondary)));
        }

        /// <summary>
        /// Sets the status and its timestamp. A real change also clears statusSignaled.
        /// </summary>
        private void SetStatus(WorkerStatus status)
        {
            bool changed = true;
            try
            {
                // A failing read of the current status is treated as a change.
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
            // StatusUpdated is where the deadlines in EnsureJobStarted and EnsureJobFinished start
            // counting. It is reset even when the status itself is unchanged.
            Metadata.StatusUpdated = DateTime.Now;
        }

        /// <summary>
        /// Reports the cloud's availability and then makes the worker Ready.
        /// </summary>
        private async Task SetWorkerReady()
        {
            TraceInfo("Setting worker to ready state");

            try
            {
                // Adds one for this worker, whose status becomes Ready only in the finally below;
                // for example, 2 available workers are reported as 3. A failed report is only
                // logged, and the finally sets Ready in either case.
                await AppHost.UpdateCloudAvailability(cloud.Configuration.BuildCloudId, cloud.GetAvailableWorkers() + 1);
            }
            catch (Exception ex)
            {
                TraceError("Error updating cloud availability while setting worker to ready state: {0}", ex.ToString());
            }
            finally
            {
                SetStatus(WorkerStatus.Ready);
                TraceInfo("Worker is ready");
            }
        }

        /// <summary>
        /// LastError is replaced on every call, but LastException only when an exception is given.
        /// An earlier exception text can therefore remain beside a newer message.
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

        /// <summary>
        /// The first pass after entering Maintenance stamps the start time, and each pass then
        /// waits 10 seconds. Once MaintenanceBackoffTimeout seconds have passed, the worker moves
        /// to Recreate; a timeout of 60 takes about six passes. Cancelling during the delay throws
        /// and ends the loop.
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

        #region Performance counters
        /// <summary>
        /// Opens Hyper-V performance counters for this VM and samples them about once a second
        /// until its token is cancelled. Each sample is folded into Metadata totals, maxima and
        /// running averages, and a single report is sent when a quota is exceeded. Any failure ends
        /// polling and is recorded in LastError. The finally disposes whatever counters were
        /// created.
        /// </summary>
        private async Task PollPerformanceCounters(CancellationToken cancellationToken)
        {
            TraceInfo("Start polling performance counters");

            PerformanceCounter nicBytesSentCounter = null;
            PerformanceCounter nicBytesReceivedCounter = null;
            PerformanceCounter diskReadBytesSecCounter = null;
            PerformanceCounter diskReadIopsCounter = null;
            PerformanceCounter diskWriteBytesSecCounter = null;
            PerformanceCounter diskWriteIopsCounter = null;
            List<PerformanceCounter> cpuGuestRunTimeCounters = null;
            PerformanceCounter memoryGuestVisiblePhysicalCounter = null;
            PerformanceCounter memoryCurrentPressureCounter = null;

            try
            {
                // Single throws when the category is absent. The first instance whose name starts
                // with workerName is taken as the VM's network adapter.
                string nicCategoryName = "Hyper-V Virtual Network Adapter";
                // hardcoded to one network interface for now
                string nicInstanceName = PerformanceCounterCategory.GetCategories().Single(category => category.CategoryName == nicCategoryName).GetInstanceNames().Where(i => i.StartsWith(workerName)).FirstOrDefault();

                nicBytesSentCounter = new PerformanceCounter(nicCategoryName, "Bytes sent/sec", nicInstanceName);
                nicBytesReceivedCounter = new PerformanceCounter(nicCategoryName, "Bytes received/sec", nicInstanceName);

                string vhdxPath = Path.Combine(Configuration.WorkerDirectory, string.Format("{0}.vhdx", workerName));
                // Counter instance names use '-' where the path has '\'. For example,
                // "C:\VMs\w1\w1.vhdx" becomes "C:-VMs-w1-w1.vhdx".
                string vhdxCounterSafeName = vhdxPath.Replace('\\', '-');

                diskReadBytesSecCounter = new PerformanceCounter("Hyper-V Virtual Storage Device", "Read Bytes/sec", vhdxCounterSafeName);
                diskReadIopsCounter = new PerformanceCounter("Hyper-V Virtual Storage Device", "Read Operations/sec", vhdxCounterSafeName);

                diskWriteBytesSecCounter = new PerformanceCounter("Hyper-V Virtual Storage Device", "Write Bytes/sec", vhdxCounterSafeName);
                diskWriteIopsCounter = new PerformanceCounter("Hyper-V Virtual Storage Device", "Write Operations/sec", vhdxCounterSafeName);

                string cpuCategoryName = "Hyper-V Hypervisor Virtual Processor";
                // There is one counter per virtual processor instance starting with workerName,
                // and they are averaged on each sample. With no matching instance, Average on the
                // empty sequence throws InvalidOperationException and polling stops.
                var cpuCounterInstanceNames = PerformanceCounterCategory.GetCategories().Single(category => category.CategoryName == cpuCategoryName).GetInstanceNames().Where(i => i.StartsWith(workerName)).ToList();
                cpuGuestRunTimeCounters = cpuCounterInstanceNames.Select(name => new PerformanceCounter(cpuCategoryName, "% Guest Run Time", name)).ToList();

                memoryGuestVisiblePhysicalCounter = new PerformanceCounter("Hyper-V Dynamic Memory VM", "Guest Visible Physical Memory", workerName);
                memoryCurrentPressureCounter = new PerformanceCounter("Hyper-V Dynamic Memory VM", "Current Pressure", workerName);

                // A local flag, so the quota report is sent at most once per poller run.
                bool quotaExceededLandedexNotified = false;
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Read before sampling and incremented after the delay, so sample n, counted
                    // from 0, is averaged with weight 1/(n+1).
                    int sampleCounter = Metadata.SampleCounter;
                    // total
                    int networkBytesSent = Convert.ToInt32(nicBytesSentCounter.NextValue());
                    // Convert.ToInt32 rounds each float sample to a whole number. A rate counter's
                    // first NextValue on a new instance returns 0, so the first sample adds
                    // nothing.
                    int networkBytesReceived = Convert.ToInt32(nicBytesReceivedCounter.NextValue());

                    int diskReadBytesSec = Convert.ToInt32(diskReadBytesSecCounter.NextValue());
                    int diskReadIops = Convert.ToInt32(diskReadIopsCounter.NextValue());

                    int diskWriteBytesSec = Convert.ToInt32(diskWriteBytesSecCounter.NextValue());
                    int diskWriteIops = Convert.ToInt32(diskWriteIopsCounter.NextValue());

                    // instantaneous
                    long fileSize = new FileInfo(vhdxPath).Length;

                    int guestVisibleMemoryMb = Convert.ToInt32(memoryGuestVisiblePhysicalCounter.NextValue());
                    int memoryPressure = Convert.ToInt32(memoryCurrentPressureCounter.NextValue());

                    int guestRunTimeAvg = Convert.ToInt32(cpuGuestRunTimeCounters.Select(c => c.NextValue()).Average());

                    // measurements
                    Metadata.NetworkReceivedBytesTotal += networkBytesReceived;
                    if (networkBytesReceived > Metadata.NetworkReceivedBytesSecMax) Metadata.NetworkReceivedBytesSecMax = networkBytesReceived;
                    // This is the incremental mean avg + (x − avg) / (n + 1). For samples 100 then
                    // 200, the first gives 0 + 100/1 = 100 and the second 100 + (200 − 100)/2 =
                    // 150. Totals add one per-second rate per roughly one-second sample, which
                    // approximates the bytes moved.
                    Metadata.NetworkReceivedBytesSecAvg = Metadata.NetworkReceivedBytesSecAvg + ((networkBytesReceived - Metadata.NetworkReceivedBytesSecAvg) / (sampleCounter + 1));
     
                    Metadata.NetworkSentBytesTotal += networkBytesSent;
                    if (networkBytesSent > Metadata.NetworkSentBytesSecMax) Metadata.NetworkSentBytesSecMax = networkBytesSent;
                    Metadata.NetworkSentBytesSecAvg = Metadata.NetworkSentBytesSecAvg + ((networkBytesSent - Metadata.NetworkSentBytesSecAvg) / (sampleCounter + 1));

                    // Disk size is overwritten rather than summed: it is the current length of the
                    // vhdx file.
                    Metadata.DiskSizeBytesTotal = fileSize;

                    Metadata.DiskReadBytesTotal += diskReadBytesSec;
                    if (diskReadBytesSec > Metadata.DiskReadBytesSecMax) Metadata.DiskReadBytesSecMax = diskReadBytesSec;
                    Metadata.DiskReadBytesSecAvg = Metadata.DiskReadBytesSecAvg + ((diskReadBytesSec - Metadata.DiskReadBytesSecAvg) / (sampleCounter + 1));

                    if (diskReadIops > Metadata.DiskReadIopsMax) Metadata.DiskReadIopsMax = diskReadIops;
                    Metadata.DiskReadIopsAvg = Metadata.DiskReadIopsAvg + ((diskReadIops - Metadata.DiskReadIopsAvg) / (sampleCounter + 1));
     
                    Metadata.DiskWriteBytesTotal += diskWriteBytesSec;
                    if (diskWriteBytesSec > Metadata.DiskWriteBytesSecMax) Metadata.DiskWriteBytesSecMax = diskWriteBytesSec;
                    Metadata.DiskWriteBytesSecAvg = Metadata.DiskWriteBytesSecAvg + ((diskWriteBytesSec - Metadata.DiskWriteBytesSecAvg) / (sampleCounter + 1));

                    if (diskWriteIops > Metadata.DiskWriteIopsMax) Metadata.DiskWriteIopsMax = diskWriteIops;
                    Metadata.DiskWriteIopsAvg = Metadata.DiskWriteIopsAvg + ((diskWriteIops - Metadata.DiskWriteIopsAvg) / (sampleCounter + 1));

                    if (guestVisibleMemoryMb > Metadata.MemoryGuestVisibleMbytesMax) Metadata.MemoryGuestVisibleMbytesMax = guestVisibleMemoryMb;
                    Metadata.MemoryGuestVisibleMbytesAvg = Metadata.MemoryGuestVisibleMbytesAvg + ((guestVisibleMemoryMb - Metadata.MemoryGuestVisibleMbytesAvg) / (sampleCounter + 1));
     
                    if (memoryPressure > Metadata.MemoryPressureMax) Metadata.MemoryPressureMax = memoryPressure;
                    Metadata.MemoryPressureAvg = Metadata.MemoryPressureAvg + ((memoryPressure - Metadata.MemoryPressureAvg) / (sampleCounter + 1));
     
                    Metadata.CpuGuestRunTimeAvg = Metadata.CpuGuestRunTimeAvg + ((guestRunTimeAvg - Metadata.CpuGuestRunTimeAvg) / (sampleCounter + 1));

                    // Quotas in MB are converted to bytes with long arithmetic; for example, 10 MB
                    // gives 10,485,760 bytes. A quota of 0 or less is off, and exceeding any
                    // single quota triggers the report.
                    if ((Metadata.MaxIncomingTrafficQuotaMb > 0 && Metadata.NetworkReceivedBytesTotal > (Metadata.MaxIncomingTrafficQuotaMb * 1024L * 1024L))
                        || (Metadata.MaxOutgoingTrafficQuotaMb > 0 && Metadata.NetworkSentBytesTotal > (Metadata.MaxOutgoingTrafficQuotaMb * 1024L * 1024L))
                        || (Metadata.MaxDiskSizeQuotaMb > 0 && Metadata.DiskSizeBytesTotal > (Metadata.MaxDiskSizeQuotaMb * 1024L * 1024L)))
                    {
                        if (!quotaExceededLandedexNotified)
                        {
                            // If the report fails, the exception ends polling through the catch
                            // below.
                            await AppHost.QuotasExceeded(
                                Metadata.JobId,
                                new Landedex.Models.HostAgentJobQuotas()
                                {
                                    IncomingTrafficBytes = Metadata.NetworkReceivedBytesTotal,
                                    OutgoingTrafficBytes = Metadata.NetworkSentBytesTotal,
                                    DiskSizeBytes = Metadata.DiskSizeBytesTotal
                                });

                            quotaExceededLandedexNotified = true;
                        }
                    }

                    // The delay takes no token, so a stop request is noticed only after the
                    // current sample and this wait.
                    await Task.Delay(1000);

                    Metadata.SampleCounter = Metadata.SampleCounter + 1;
                }
            }
            catch (Exception ex)
            {
                TraceError("There was an error polling performance counters: {0}", ex.Message);
                Metadata.LastError = ex.Message;
                Metadata.LastException = ex.ToString();
            }
            finally
            {
                // The null checks cover a failure partway through setup, when only some counters
                // exist.
                if (nicBytesSentCounter != null) nicBytesSentCounter.Dispose();
                if (nicBytesReceivedCounter != null) nicBytesReceivedCounter.Dispose();

                if (diskReadBytesSecCounter != null) diskReadBytesSecCounter.Dispose();
                if (diskReadIopsCounter != null) diskReadIopsCounter.Dispose();

                if (diskWriteBytesSecCounter != null) diskWriteBytesSecCounter.Dispose();
                if (diskWriteIopsCounter != null) diskWriteIopsCounter.Dispose();

                if (cpuGuestRunTimeCounters != null)
                {
                    foreach (var counter in cpuGuestRunTimeCounters)
                    {
                        counter.Dispose();
                    }
                }

                if (memoryGuestVisiblePhysicalCounter != null) memoryGuestVisiblePhysicalCounter.Dispose();
                if (memoryCurrentPressureCounter != null) memoryCurrentPressureCounter.Dispose();
            }
        }

        /// <summary>
        /// Copies the accumulated figures into the model and posts them for the current JobId. It
        /// returns AppHost's task for the caller to await.
        /// </summary>
        private Task SendJobPerformanceCounters()
        {
            BuildJobPerformanceCounterModel jobPerformanceCounter = new BuildJobPerformanceCounterModel()
                {

                    NetworkSentBytesTotal = Metadata.NetworkSentBytesTotal,
                    NetworkReceivedBytesTotal = Metadata.NetworkReceivedBytesTotal,

                    NetworkSentBytesSecAvg = Metadata.NetworkSentBytesSecAvg,
                    NetworkSentBytesSecMax = Metadata.NetworkSentBytesSecMax,
                    NetworkReceivedBytesSecAvg = Metadata.NetworkReceivedBytesSecAvg,
                    NetworkReceivedBytesSecMax = Metadata.NetworkReceivedBytesSecMax,

                    DiskSizeBytesTotal = Metadata.DiskSizeBytesTotal,

                    DiskReadBytesTotal = Metadata.DiskReadBytesTotal,

                    DiskReadBytesSecMax = Metadata.DiskReadBytesSecMax,
                    DiskReadBytesSecAvg = Metadata.DiskReadBytesSecAvg,

                    DiskReadIopsMax = Metadata.DiskReadIopsMax,
                    DiskReadIopsAvg = Metadata.DiskReadIopsAvg,

                    DiskWriteBytesTotal = Metadata.DiskWriteBytesTotal,

                    DiskWriteBytesSecMax = Metadata.DiskWriteBytesSecMax,
                    DiskWriteBytesSecAvg = Metadata.DiskWriteBytesSecAvg,

                    DiskWriteIopsMax = Metadata.DiskWriteIopsMax,
                    DiskWriteIopsAvg = Metadata.DiskWriteIopsAvg,

                    CpuGuestRuntimeAvg = Metadata.CpuGuestRunTimeAvg,

                    MemoryGuestVisibleMbytesAvg = Metadata.MemoryGuestVisibleMbytesAvg,
                    MemoryGuestVisibleMbytesMax = Metadata.MemoryGuestVisibleMbytesMax,

                    MemoryPressureAvg = Metadata.MemoryPressureAvg,
                    MemoryPressureMax = Metadata.MemoryPressureMax
                };

            return AppHost.AddJobPerformanceCounters(Metadata.JobId, jobPerformanceCounter);
        }
        #endregion

        private void TraceInfo(string message, params object[] args)
        {
            // The worker-name prefix is added before formatting, so args fill the placeholders in
            // message. When message has no placeholder, extra args are ignored.
            Trace.TraceInformation(string.Format("[{0}] {1}", workerName, message), args);
        }

        private void TraceError(string message, params object[] args)
        {
            Trace.TraceError(string.Format("[{0}] {1}", workerName, message), args);
        }
    }
}
