/*
 * Connects the build agent to the server's buildJobHub over SignalR, registers the worker and
 * hands the received job to a start-build callback, then serves as the agent's channel for job
 * status, messages, artifacts, caches and deployments. Connect must run first: it resolves the
 * server URL and worker id, builds the hub proxy every call relies on, and starts the connection.
 * A static wait handle, set only while connected, holds back each waiting invoke until the link is
 * up. Test results are queued as JSON log events, grouped into batches by one background loop and
 * pushed by another, both started in the constructor.
 */
using Landedex.Models;
using Landedex.RemoteConsole;
using Landedex.Utilities;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Threading;
using Landedex.BuildAgent.Api;

namespace Landedex.BuildAgent
{
    public class BuildJobHubClient : IBuildJobHubClient, IRemoteConsoleClient
    {
        /// <summary>
        /// Manual-reset handle shared by all instances: set on Connected and Reconnected, reset on
        /// Connecting, Reconnecting and Closed. HubInvokeRetry and HubInvokeIgnore block on it
        /// before each call.
        /// </summary>
        private static EventWaitHandle connected = new EventWaitHandle(false, EventResetMode.ManualReset);
        private IApplicationSettings appSettings;
        private IBuildState state;
        private IBuildContext context;
        private HubConnection hubConnection;
        private IHubProxy buildJobHub;
        private Action<BuildJobContextModel> startBuild;
        private Timer timer;
        /// <summary>
        /// Taken from the first command-line argument when present, otherwise looked up for the
        /// agent mode; it is also sent as the authorization token.
        /// </summary>
        private string _workerId;
        /// <summary>
        /// Set only after a successful registration, so reconnects neither register nor start the
        /// build twice.
        /// </summary>
        private bool workerRegistered;
        /// <summary>
        /// Set by Disconnect so the Closed handler does not schedule a reconnect.
        /// </summary>
        private bool disconnected;
        /// <summary>
        /// True once startBuild has been called in this process, so a stored build context is not
        /// started again after a reconnect.
        /// </summary>
        private bool buildStarted;
        /// <summary>
        /// The command queue is cut into a batch every 500 ms, batches are sent every 1000 ms, and
        /// a batch is cut early once queued JSON reaches 50000 characters (string length, not
        /// encoded bytes).
        /// </summary>
        private int THROTTLE_TIME_MS = 500;
        private int SENDING_INTERVAL_MS = 1000;
        private int THROTTLE_SIZE_BYTES = 50000;
        /// <summary>
        /// Characters queued since the last size-triggered flush; guarded by _bufferLock.
        /// </summary>
        private int bufferedSize = 0;
        private object _bufferLock = new object();
        /// <summary>
        /// Serialized log events waiting to be grouped; filled by SendEventInternal and drained by
        /// FlushBuffer.
        /// </summary>
        private ConcurrentQueue<string> bufferedCommands = new ConcurrentQueue<string>();
        /// <summary>
        /// Batches waiting for SendBatch, which pushes each one as a single pushLogEventsBatch
        /// call.
        /// </summary>
        private ConcurrentQueue<string[]> bufferedBatches = new ConcurrentQueue<string[]>();
        /// <summary>
        /// Pending completion handed out by WaitCommandsBufferIsFlushed and resolved by SendBatch
        /// once both queues are empty.
        /// </summary>
        private TaskCompletionSource<bool> sendComplete;
        /// <summary>
        /// EC2 user-data, parsed once and reused for later lookups.
        /// </summary>
        private JToken _ec2Metadata;
        private ConcurrentDictionary<string, Process> childBuilds = new ConcurrentDictionary<string, Process>();

        public BuildJobHubClient(IApplicationSettings appSettings, IBuildContext context, IBuildState state)
        {
            this.appSettings = appSettings;
            this.context = context;
            this.state = state;

            // Both loops run for the life of the object; each one reschedules itself after a delay
            // instead of using a timer.
            Task.Run(async () =>
            {
                await ThrottleBuffer();
            });

            Task.Run(async () =>
            {
                await SendBatch();
            });
        }

        /// <summary>
        /// Resolves configuration, wires connection events and hub callbacks, then starts the
        /// connection. Start errors are traced inside StartConnection, so this returns even when
        /// the first connect fails.
        /// </summary>
        public async Task Connect(Action<BuildJobContextModel> startBuild, string[] args)
        {
            this.startBuild = startBuild;

            // A worker id passed as args[0] takes precedence over the one the agent mode would
            // supply.
            if (args != null && args.Length > 0)
                _workerId = args[0];

            // Trailing slashes are removed before the URL is stored in the shared build context,
            // e.g. "x/" becomes "x".
            context.LandeDexUrl = (await GetLandeDexUrl()).TrimEnd('/');
            Trace.TraceInformation("LandeDexURL: {0}", context.LandeDexUrl);

            if (_workerId == null)
                _workerId = await GetWorkerId();

            // GetWorkerId returns null for modes it does not handle, and a KVP or settings value
            // can be empty; both cases end here.
            if (String.IsNullOrEmpty(_workerId))
                throw new Exception("WorkerId was not passed to Build Agent.");

            context.WorkerId = _workerId;

            Trace.TraceInformation("Connecting to BuildJobHub...");

            hubConnection = new HubConnection(context.LandeDexUrl);
            hubConnection.TransportConnectTimeout = TimeSpan.FromSeconds(10);
            hubConnection.StateChanged += hubConnection_StateChanged;
            hubConnection.Error += hubConnection_Error;
            hubConnection.ConnectionSlow += hubConnection_ConnectionSlow;
            hubConnection.Reconnecting += hubConnection_Reconnecting;
            hubConnection.Reconnected += hubConnection_Reconnected;
            hubConnection.Closed += hubConnection_Closed;
            // The server identifies the agent by its worker id, sent as a token in the
            // Authorization header.
            hubConnection.Headers["Authorization"] = string.Format("token {0}", _workerId);

            buildJobHub = hubConnection.CreateHubProxy("buildJobHub");
            // Server-pushed start: buildStarted is set before the callback so a later registration
            // does not start the build again. Callback exceptions are only traced.
            buildJobHub.On<BuildJobContextModel>("startBuild", buildContext =>
            {
                try
                {
                    buildStarted = true;
                    this.startBuild(buildContext);
                }
                catch (Exception e)
                {
                    Trace.TraceError("Build agent error (JobId={0}): {1}", buildContext.JobId, e.ToString());
                }
            });
            // Liveness check: the agent echoes the received id back through pingBack, with
            // retries.
            buildJobHub.On<string>("ping", async wid =>
            {
                try
                {
                    await HubInvokeRetry("pingBack", wid);
                }
                catch (Exception e)
                {
                    Trace.TraceError("Ping back error: {0}", e.ToString());
                }
            });

            await StartConnection();
        }

        /// <summary>
        /// The flag is set before Stop so the Closed handler, which checks it, does not schedule a
        /// reconnect for this intentional stop.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                disconnected = true;
                hubConnection.Stop();
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error stopping SignalR connection: {0}", ex.Message);
            }
        }

        private async Task StartConnection()
        {
            try
            {
                var osVersion = Environment.OSVersion.Version;
                // Picks server-sent events when the OS major version is below 6 or the minor
                // version is below 2, otherwise WebSockets; e.g. 6.1 gives server-sent events and
                // 6.2 gives WebSockets.
                var transport = osVersion.Major < 6 || osVersion.Minor < 2
                    ? (IClientTransport)new ServerSentEventsTransport()
                    : (IClientTransport)new WebSocketTransport();
                await hubConnection.Start(transport);
            }
            catch (Exception ex)
            {
                // Failures are only traced, and the call completes normally either way.
                Trace.TraceError("Error starting SignalR connection: {0}", ex.Message);
            }
        }

        private void hubConnection_ConnectionSlow()
        {
            Trace.TraceInformation("SignalR connection slow");
        }

        private void hubConnection_Closed()
        {
            Trace.TraceInformation("SignalR disconnected");
            connected.Reset();
            // Only closes that Disconnect did not request are retried.
            if (!disconnected)
            {
                Trace.TraceInformation("SignalR will re-connect in 5 seconds.");
                // One timer is created on the first unexpected close and reused for every later
                // one.
                if (timer == null)
                {
                    timer = new Timer(async _ => await StartConnection(), null, TimeSpan.Zero, TimeSpan.Zero);
                }

                // Re-arms the timer for a single StartConnection call in 5 seconds; a zero period
                // means it does not repeat.
                timer.Change(TimeSpan.FromSeconds(5), TimeSpan.Zero);
            }
        }

        /// <summary>
        /// async void, so errors from registration have to be handled inside RegisterBuildWorker,
        /// which catches and traces them.
        /// </summary>
        private async void hubConnection_StateChanged(StateChange obj)
        {
            if (obj.NewState == ConnectionState.Connected)
            {
                Trace.TraceInformation("SignalR connected via {0}", hubConnection.Transport.Name);
                connected.Set();
                await OnBuildWorkerConnected();
            }
            else if (obj.NewState == ConnectionState.Connecting)
            {
                Trace.TraceInformation("SignalR connection starting...");
                connected.Reset();
            }
        }

        /// <summary>
        /// A reconnect also runs registration; the workerRegistered check makes that a no-op once
        /// registration has succeeded.
        /// </summary>
        private async void hubConnection_Reconnected()
        {
            Trace.TraceInformation("SignalR reconnected");
            connected.Set();
            await OnBuildWorkerConnected();
        }

        private void hubConnection_Reconnecting()
        {
            Trace.TraceInformation("SignalR reconnecting...");
            connected.Reset();
        }

        private void hubConnection_Error(Exception obj)
        {
            Trace.TraceError("SignalR error: {0}, {1}", obj.Message, (obj.InnerException != null ? obj.InnerException.Message : ""));
        }

        private async Task OnBuildWorkerConnected()
        {
            await RegisterBuildWorker();
        }

        /// <summary>
        /// Decides between a fresh job and a resumed one. With no stored BuildContext it asks the
        /// hub for this worker's job and starts it; with a stored one it re-registers and restarts
        /// from the stored JSON unless this process already started a build.
        /// </summary>
        private async Task RegisterBuildWorker()
        {
            Trace.TraceInformation("Register build agent");

            if (workerRegistered)
            {
                Trace.TraceInformation("Build agent is already registered.");
                return;
            }

            try
            {
                // BuildState returns null in Process mode, so such agents always take the
                // fresh-job branch.
                string buildContextJson = state.GetValue("BuildContext");
                if (buildContextJson == null)
                {
                    BuildJobContextModel buildContext = await HubInvokeRetry<BuildJobContextModel>("getBuildWorkerJob", _workerId);

                    workerRegistered = true;
                    Trace.TraceInformation("Build agent registered and got details for build job.");

                    Trace.TraceInformation("Starting build worker build");
                    buildStarted = true;
                    startBuild(buildContext);
                }
                else
                {
                    await HubInvokeRetry("registerBuildAgent", _workerId);

                    workerRegistered = true;
                    Trace.TraceInformation("Build agent re-registered after re-start");

                    if (!buildStarted)
                    {
                        Trace.TraceInformation("Re-starting build after build agent restart.");
                        buildStarted = true;
                        startBuild(JsonUtility.Deserialize<BuildJobContextModel>(buildContextJson));
                    }
                }
            }
            catch (Exception ex)
            {
                // workerRegistered stays false on failure, so the next Connected or Reconnected
                // event tries again.
                Trace.TraceError("Error registering build agent: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Server URL source by mode: Hyper-V KVP registry, GCE metadata or EC2 user-data; every
        /// other mode uses the configured value.
        /// </summary>
        private async Task<string> GetLandeDexUrl()
        {
            Trace.TraceInformation("Getting landedexUrl");

            if (appSettings.Mode == BuildAgentMode.HyperV)
            {
                return GetHypervKvpSetting("landedexUrl");
            }
            else if (appSettings.Mode == BuildAgentMode.GCE)
            {
                return await GetGceMetadataSetting("landedexUrl");
            }
            else if (appSettings.Mode == BuildAgentMode.AmazonEC2)
            {
                return await GetEC2MetadataSetting("landedexUrl");
            }

            return appSettings.LandeDexUrl;
        }

        /// <summary>
        /// Process and Cloud use the configured worker id; any mode not listed returns null, which
        /// makes Connect throw.
        /// </summary>
        private async Task<string> GetWorkerId()
        {
            Trace.TraceInformation("Getting workerId");

            if (appSettings.Mode == BuildAgentMode.HyperV)
            {
                return GetHypervKvpSetting("workerId");
            }
            else if (appSettings.Mode == BuildAgentMode.GCE)
            {
                return await GetGceMetadataSetting("workerId");
            }
            else if (appSettings.Mode == BuildAgentMode.Process || appSettings.Mode == BuildAgentMode.Cloud)
            {
                return appSettings.WorkerId;
            }
            else if (appSettings.Mode == BuildAgentMode.AmazonEC2)
            {
                return await GetEC2MetadataSetting("workerId");
            }

            return null;
        }

        /// <summary>
        /// Reads a string from the Hyper-V key-value exchange data exposed in the guest registry;
        /// returns null when that key is absent.
        /// </summary>
        private string GetHypervKvpSetting(string settingName)
        {
            Trace.TraceInformation("Getting Hyper-V KVP value: {0}", settingName);
            using (var rootKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Virtual Machine\External"))
            {
                if (rootKey == null)
                    return null;

                return (string)rootKey.GetValue(settingName);
            }
        }

        /// <summary>
        /// Up to 3 attempts, 10 seconds apart. The delay also follows the third failure, so a
        /// complete failure waits about 30 seconds before the last exception is rethrown.
        /// </summary>
        private async Task<string> GetGceMetadataSetting(string settingName)
        {
            int totalAttempts = 3;
            TimeSpan attemptInterval = TimeSpan.FromSeconds(10);
            Exception exception = null;
            for (int attempt = 1; attempt <= totalAttempts; attempt++)
            {
                Trace.TraceInformation("Getting GCE metadata value: {0}", settingName);
                try
                {
                    using (WebClient wc = new WebClient())
                    {
                        // The GCE metadata server requires the Metadata-Flavor: Google header.
                        wc.Headers.Add("Metadata-Flavor", "Google");
                        return (await wc.DownloadStringTaskAsync("http://metadata/computeMetadata/v1/instance/attributes/" + settingName)).Trim();
                    }
                }
                catch (Exception e)
                {
                    exception = e;
                    Trace.TraceError("Error retrieving GCE metadata (attempt {0} of {1}: {2}", attempt, totalAttempts, e.Message);
                }
                await Task.Delay(attemptInterval);
            }
            throw exception;
        }

        private async Task<string> GetEC2MetadataSetting(string settingName)
        {
            Trace.TraceInformation("Getting EC2 metadata value: {0}", settingName);
            // User-data is fetched and parsed as JSON only on the first lookup. A download or
            // parse failure is traced and rethrown, leaving the cache empty for the next call.
            if (_ec2Metadata == null)
            {
                try
                {
                    using (WebClient wc = new WebClient())
                    {
                        string json = (await wc.DownloadStringTaskAsync("http://169.254.169.254/latest/user-data")).Trim();
                        _ec2Metadata = JsonUtility.Deserialize<JToken>(json);
                    }
                }
                catch (Exception e)
                {
                    Trace.TraceError("Error retrieving EC2 metadata: {0}", e.Message);
                    throw;
                }
            }

            return _ec2Metadata.Value<string>(settingName);
        }

        /// <summary>
        /// Unlike the retrying calls, this method and the console and message methods below invoke
        /// once without waiting for the connection, so failures reach the caller.
        /// </summary>
        public async Task UpdateBuildDetails(string jobId, Models.UpdateBuildDetailsRequest request)
        {
            await buildJobHub.Invoke("UpdateBuildDetails", jobId, request);
        }

        /// <summary>
        /// Retried up to three times, and each attempt waits for the connection first.
        /// </summary>
        public Task RunJob(string jobId)
        {
            return HubInvokeRetry("RunJob", jobId);
        }

        public Task CompleteJob(string jobId, string status)
        {
            return HubInvokeRetry("CompleteJob", jobId, status);
        }

        public Task ConsoleWrite(string jobId, JobWriteConsoleEventArgs args)
        {
            return buildJobHub.Invoke("WriteConsole", jobId, args);
        }

        public Task AddMessage(string jobId, string message, string category, string details)
        {
            // The creation time is stamped on the agent, in UTC, at call time.
            return buildJobHub.Invoke("AddMessage", jobId, new BuildJobMessageAddedEventArgs { JobId = jobId, Message = new JobMessageModel { Category = category, Message = message, Details = details, Created = DateTime.UtcNow } });
        }

        public Task AddCompilationMessage(string jobId, string message, string category, string details, string fileName, int? line, int? column, string projectName, string projectFileName)
        {
            return buildJobHub.Invoke("AddCompilationMessage", jobId, new BuildJobCompilationMessageAddedEventArgs { JobId = jobId, Message = new BuildJobCompilationMessageModel { Category = category, Message = message, Details = details, FileName = fileName, Line = line, Column = column, ProjectName = projectName, ProjectFileName = projectFileName, Created = DateTime.UtcNow } });
        }

        /// <summary>
        /// Tests are not sent right away. Each request becomes a model with a camel-cased outcome,
        /// a build-folder-relative path and text fields cut to 4096 characters, and the whole set
        /// is queued as one testsAdded log event.
        /// </summary>
        public void AddTests(string jobId, Api.AddTestRequest[] tests)
        {
            SendEventInternal("testsAdded", new AddBuildJobTestBatchRequest { JobId = jobId, Tests = tests.Select(t => new BuildJobTestModel
            {
                Name = t.TestName,
                Framework = t.TestFramework,
                FileName = GetRelativeFileName(t.FileName),
                Outcome = t.Outcome != null ? t.Outcome.Camelize() : null,
                StdOut = TrimValue(t.StdOut),
                StdErr = TrimValue(t.StdErr),
                ErrorMessage = TrimValue(t.ErrorMessage),
                ErrorStackTrace = TrimValue(t.ErrorStackTrace),
                Duration = t.DurationMilliseconds,
                Created = DateTime.UtcNow
            }).ToList() });
        }

        /// <summary>
        /// Same mapping as AddTests, queued as a testsUpdated event.
        /// </summary>
        public void UpdateTests(string jobId, Api.UpdateTestRequest[] tests)
        {
            SendEventInternal("testsUpdated", new Landedex.Models.UpdateBuildJobTestBatchRequest { JobId = jobId, Tests = tests.Select(t => new BuildJobTestModel
            {
                Name = t.TestName,
                Framework = t.TestFramework,
                FileName = GetRelativeFileName(t.FileName),
                Outcome = t.Outcome != null ? t.Outcome.Camelize() : null,
                StdOut = TrimValue(t.StdOut),
                StdErr = TrimValue(t.StdErr),
                ErrorMessage = TrimValue(t.ErrorMessage),
                ErrorStackTrace = TrimValue(t.ErrorStackTrace),
                Duration = t.DurationMilliseconds,
                Created = DateTime.UtcNow
            }).ToList() });
        }

        /// <summary>
        /// Keeps at most the first 4096 characters and leaves null as null; e.g. a 5000-character
        /// stack trace keeps characters 0 to 4095.
        /// </summary>
        private string TrimValue(string str)
        {
            int maxLength = 4096;

            if (str == null)
                return null;
            if (str.Length <= maxLength)
                return str;
            return str.Substring(0, maxLength);
        }

        private string GetRelativeFileName(string fileName)
        {
            // Absolute paths are made relative to the build folder before they are sent.
            return fileName != null && !FileSystemUtility.IsRelativePath(fileName) ? FileSystemUtility.GetRelativePath(context.BuildFolder, fileName) : fileName;
        }

        /// <summary>
        /// Registers an artifact with the hub and returns the string the hub answers with.
        /// </summary>
        public Task<string> AddArtifact(string jobId, string fileName, string name, string type, string storageType, long size)
        {
            return HubInvokeRetry<string>("AddArtifact", jobId, new Models.AddArtifactRequest {
                FileName = fileName, Name = name, Type = type, StorageType = storageType, Size = size
            });
        }

        public Task UpdateArtifact(string jobId, string fileName, long size)
        {
            return HubInvokeRetry("UpdateArtifact", jobId, new Landedex.Models.UpdateArtifactRequest
            {
                FileName = fileName,
                Size = size
            });
        }

        /// <summary>
        /// The lease length in minutes is passed to the hub unchanged.
        /// </summary>
        public Task<IList<ArtifactModel>> GetDownloadableArtifacts(string jobId, int leaseMinutes)
        {
            return HubInvokeRetry<IList<ArtifactModel>>("GetDownloadableArtifacts", jobId, leaseMinutes);
        }

        public Task<IList<BuildCacheItem>> GetBuildCacheItems(string jobId)
        {
            return HubInvokeRetry<IList<BuildCacheItem>>("GetBuildCacheItems", jobId);
        }

        public Task<string> GetBuildCacheItemUploadUrl(string jobId, BuildCacheItem buildCacheItem)
        {
            return HubInvokeRetry<string>("GetBuildCacheItemUploadUrl", jobId, buildCacheItem);
        }

        // provider methods
        public Task<bool> StartEnvironmentDeployment(string jobId, string environmentName, DeploymentSettingsModel settings)
        {
            // The hub's boolean answer is returned as-is; EnvironmentDeploymentProvider treats
            // false as an unknown environment or denied access.
            return HubInvokeRetry<bool>("StartEnvironmentDeployment", jobId, environmentName, settings);
        }

        /// <summary>
        /// Serializes the event into the command queue and counts its length. Reaching the size
        /// threshold cuts a batch immediately instead of waiting for the 500 ms loop.
        /// </summary>
        private void SendEventInternal(string eventName, object eventData)
        {
            lock (_bufferLock)
            {
                var cmd = JsonUtility.Serialize(new BuildJobLogEventModel { EventName = eventName, EventData = eventData }, false);

                bufferedCommands.Enqueue(cmd);
                
                // Example: three events of 20000 characters give 20000, 40000, then 60000, which
                // crosses 50000 and triggers the flush. Only this path resets the counter, so
                // characters already flushed by the timed loop still count toward it.
                bufferedSize += cmd.Length;
                if (bufferedSize >= THROTTLE_SIZE_BYTES)
                {
                    // Flush the buffer immediately (for the current request) and mark it as flushed (reset the counter)
                    bufferedSize = 0;

                    FlushBuffer();
                }
            }
        }

        /// <summary>
        /// Timed flush loop: cut a batch, wait 500 ms, repeat. It never ends on its own.
        /// </summary>
        private async Task ThrottleBuffer()
        {
            FlushBuffer();

            await Task.Delay(THROTTLE_TIME_MS);

            await ThrottleBuffer();
        }

        /// <summary>
        /// Dequeues at most the number of commands counted on entry and wraps them in one batch, so
        /// events arriving during the drain wait for the next flush. Nothing is enqueued when the
        /// queue was empty.
        /// </summary>
        private void FlushBuffer()
        {
            var commands = new List<string>();
            string command = null;
            for (int i = bufferedCommands.Count; i > 0 && bufferedCommands.TryDequeue(out command); i--)
            {
                commands.Add(command);
            }

            if (commands.Count > 0)
            {
                bufferedBatches.Enqueue(commands.ToArray());
            }
        }

        /// <summary>
        /// Send loop: pushes every waiting batch for the current context.JobId, then waits 1000 ms
        /// and repeats.
        /// </summary>
        private async Task SendBatch()
        {
            string[] batch = null;
            while (bufferedBatches.TryDequeue(out batch))
            {
                try
                {
                    await HubInvokeRetry("pushLogEventsBatch", context.JobId, batch);
                }
                catch (Exception ex)
                {
                    // A batch that still fails after HubInvokeRetry's attempts is traced and
                    // dropped, and later batches are still sent.
                    Trace.TraceError("Error calling PushLogEventsBatch hub method: {0}", ex);
                }
            }

            // Completes a pending WaitCommandsBufferIsFlushed task only when both queues are
            // empty, which can take more than one pass.
            if (bufferedCommands.Count == 0 && bufferedBatches.Count == 0 && sendComplete != null && !sendComplete.Task.IsCompleted)
            {
                sendComplete.SetResult(true);
            }

            await Task.Delay(SENDING_INTERVAL_MS);

            await SendBatch();
        }

        /// <summary>
        /// Cuts any queued commands into a batch and returns a task that SendBatch completes once
        /// all batches are sent. Concurrent callers share one pending task; a new one is made only
        /// after the previous one has completed.
        /// </summary>
        public Task WaitCommandsBufferIsFlushed()
        {
            FlushBuffer();

            if (sendComplete == null || sendComplete.Task.IsCompleted)
            {
                sendComplete = new TaskCompletionSource<bool>();
            }

            return sendComplete.Task;
        }

        /// <summary>
        /// Makes one attempt after waiting for the connection; any error is traced and swallowed.
        /// </summary>
        public async Task HubInvokeIgnore(string method, params object[] args)
        {
            try
            {
                connected.WaitOne();
                await buildJobHub.Invoke(method, args);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Hub \"{0}\" invoke error ignored: {1}{2}", method, ex.Message, (ex.InnerException != null ? ", " + ex.InnerException.Message : null));
            }
        }

        /// <summary>
        /// Untyped form of the retrying call; the result is discarded.
        /// </summary>
        public Task HubInvokeRetry(string method, params object[] args)
        {
            return HubInvokeRetry<object>(method, args);
        }

        /// <summary>
        /// Up to 3 attempts, each blocking the calling thread until connected. After each failure,
        /// the last one included, it waits 5 seconds and then rethrows the last exception; e.g.
        /// three failures take about 15 seconds plus the call time.
        /// </summary>
        public async Task<T> HubInvokeRetry<T>(string method, params object[] args)
        {
            Exception exception = null;
            for (var i = 0; i < /*Retries */3; ++i)
            {
                try
                {
                    connected.WaitOne();
                    return await buildJobHub.Invoke<T>(method, args);
                }
                catch (Exception ex)
                {
                    exception = ex;
                    Trace.TraceError("Hub \"{0}\" invoke error: {1}{2}", method, ex.Message, (ex.InnerException != null ? ", " + ex.InnerException.Message : null));
                }
                await Task.Delay(TimeSpan.FromSeconds(/*RetryInterval*/5));
            }
            throw exception;
        }
    }
}
