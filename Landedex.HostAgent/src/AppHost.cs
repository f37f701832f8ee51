/*
 * Keeps a host agent connected to the LandeDex server over a SignalR hub, keeps a table of worker
 * clouds in step with the server's list, and relays job events between the server and the clouds'
 * workers. Start opens the connection, and each successful connect does four things in order: it
 * registers the agent, reconciles clouds against the server list and the configurations stored in
 * the registry, sets the hostConnected flag and begins a ping loop. The ping loop and the
 * reconnect timer feed each other: a failed ping stops the connection, the Closed handler arms a
 * ten-second reconnect, and the next connect starts pinging again. Server callbacks complete
 * TaskCompletionSource entries in shared dictionaries; callers get these entries through HostPing,
 * JobRequestReceived, JobStarted and JobFinished, and each entry removes itself once its task
 * completes. All state is static and shared by every caller in the process.
 */
using Landedex.Models;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Landedex.HostAgent
{
    /// <summary>
    /// Has only static members and a nested model class, so every method works on the one shared
    /// connection and cloud table.
    /// </summary>
    public class AppHost
    {
        /// <summary>
        /// Registry path under HKEY_LOCAL_MACHINE with one subkey per cloud; GetHostClouds reads
        /// each subkey's JSON Configuration value.
        /// </summary>
        public const string HOST_CLOUDS_REGISTRY_KEYS = @"SOFTWARE\Landedex\Host Agent\Clouds";

        private static ConcurrentDictionary<string, CancellationTokenSource> workers = new ConcurrentDictionary<string, CancellationTokenSource>();
        /// <summary>
        /// Pending ping replies, keyed by the GUID string that PingLandeDex generates; the
        /// pingHostAgentCallback handler completes them.
        /// </summary>
        private static ConcurrentDictionary<string, TaskCompletionSource<bool>> hostPingEvents = new ConcurrentDictionary<string, TaskCompletionSource<bool>>();
        /// <summary>
        /// Waiters keyed by worker id; AssignJobToCloud completes them with the job handed to that
        /// worker.
        /// </summary>
        private static ConcurrentDictionary<string, TaskCompletionSource<HostAgentJobRequest>> jobRequestEvents = new ConcurrentDictionary<string, TaskCompletionSource<HostAgentJobRequest>>();
        /// <summary>
        /// Keyed by job id; the server's jobStarted callback completes each entry with true.
        /// </summary>
        private static ConcurrentDictionary<string, TaskCompletionSource<bool>> jobStartedEvents = new ConcurrentDictionary<string, TaskCompletionSource<bool>>();
        /// <summary>
        /// Keyed by job id; the server's jobFinished callback completes each entry with true.
        /// </summary>
        private static ConcurrentDictionary<string, TaskCompletionSource<bool>> jobFinishedEvents = new ConcurrentDictionary<string, TaskCompletionSource<bool>>();

        /// <summary>
        /// Created once in ConnectSignalR; a reconnect restarts this same connection instead of
        /// building a new one.
        /// </summary>
        private static HubConnection hubConnection;
        private static IHubProxy hostAgentHub;
        /// <summary>
        /// Created only when AppSettings.SimulationMode is on; the simulated worker methods call
        /// through it.
        /// </summary>
        private static IHubProxy buildJobHub;
        /// <summary>
        /// Live clouds keyed by build cloud id. RegisterClouds and the cloudAdded handler fill the
        /// table; the cloudDeleted handler and the reconciliation step remove entries.
        /// </summary>
        private static ConcurrentDictionary<int, IWorkerCloud> workerClouds = new ConcurrentDictionary<int, IWorkerCloud>();

        /// <summary>
        /// The reconnect interval is the delay between a Closed event and the next connect attempt;
        /// the ping interval is the gap after a successful ping round before the next one.
        /// </summary>
        private static readonly TimeSpan RECONNECT_INTERVAL = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan PING_INTERVAL = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Manual-reset flag. It is set once the connection is up and the agent is registered, or
        /// after Reconnected, and reset whenever the connection starts, reconnects, closes or fails
        /// a ping. EnsureConnected blocks on it.
        /// </summary>
        private static EventWaitHandle hostConnected = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// Both timers are created lazily in a disabled state and then armed as one-shot timers
        /// with a zero period, so each arming fires the callback at most once.
        /// </summary>
        private static System.Threading.Timer reconnectTimer;
        private static System.Threading.Timer pingTimer = null;
        
        /// <summary>
        /// Returns only after the first connection attempt is over, including registration and the
        /// first ping round; a failed connect or registration is logged and left to the reconnect
        /// path instead of being thrown.
        /// </summary>
        public static async Task Start()
        {
            Trace.TraceInformation("Starting service host");

            await ConnectSignalR();
        }

        /// <summary>
        /// Reconciles the cloud table with the list the server returned on registration. Example:
        /// the server lists clouds 1 and 2, memory holds 1, and the registry holds 1, 2 and 3.
        /// Cloud 2 is created and started, cloud 1 is only reconfigured, and cloud 3 is removed and
        /// deleted.
        /// </summary>
        private static void RegisterClouds(IList<BuildCloudConfigurationModel> registeredClouds)
        {
            Trace.TraceInformation("Registering all clouds received from LandeDex");

            foreach (var cloudConfig in registeredClouds)
            {
                IWorkerCloud workerCloud = null;
                if (!workerClouds.ContainsKey(cloudConfig.BuildCloudId))
                {
                    var cloudType = cloudConfig.CloudType;

                    workerCloud = WorkerCloudFactory.CreateCloud(cloudType);
                    workerCloud.Configure(cloudConfig);

                    workerClouds[cloudConfig.BuildCloudId] = workerCloud;
                    workerCloud.Start();
                }
                else
                {
                    // A known cloud is only reconfigured here and not restarted, unlike in the
                    // cloudUpdated handler, which also calls Start.
                    workerCloud = workerClouds[cloudConfig.BuildCloudId];
                    workerCloud.Configure(cloudConfig);
                }
            }

            // check if any locally registered cloud has been removed from LandeDex site
            var allHostClouds = GetHostClouds();
            // Only clouds found in the registry are checked against the server list for removal.
            foreach (var hostCloud in allHostClouds)
            {
                if (!registeredClouds.Any(regCloud => regCloud.BuildCloudId == hostCloud.BuildCloudId))
                {
                    IWorkerCloud cloud = null;
                    if (workerClouds.ContainsKey(hostCloud.BuildCloudId))
                    {
                        workerClouds.TryRemove(hostCloud.BuildCloudId, out cloud);
                    }

                    // A cloud that isn't loaded in this process is rebuilt from its stored
                    // configuration so that Delete can run on it.
                    if (cloud == null)
                    {
                        cloud = WorkerCloudFactory.CreateCloud(hostCloud.CloudType);
                        cloud.Configure(hostCloud);
                    }

                    cloud.Delete();
                }
            }
        }

        /// <summary>
        /// Stops the hub connection; an error while stopping is logged, not thrown.
        /// </summary>
        public static void Stop()
        {
            DisconnectSignalR();
        }

        /// <summary>
        /// Reports the assignment together with the cloud's current available-worker count. That
        /// count is read before anything is sent, so an unknown buildCloudId throws
        /// KeyNotFoundException before the invoke.
        /// </summary>
        public static async Task AssignWorkerToBuildJob(string jobId, int buildCloudId, string workerId)
        {
            Trace.TraceInformation("Assigning job {0} to worker {1}", jobId, workerId);

            // mark worker busy on LandeDex
            await hostAgentHub.Invoke("assignWorkerToBuildJob",
                AppSettings.AuthorizationToken,
                jobId,
                workerId,
                workerClouds[buildCloudId].GetAvailableWorkers());

            Trace.TraceInformation("Job {0} successfully assigned to worker {1}", jobId, workerId);
        }

        /// <summary>
        /// Forwards the job's quota report to the server along with the agent's authorization
        /// token.
        /// </summary>
        public static async Task QuotasExceeded(string jobId, HostAgentJobQuotas quotas)
        {
            Trace.TraceInformation("Job {0} quotas exceeded", jobId);

            await hostAgentHub.Invoke("jobQuotasExceeded",
                AppSettings.AuthorizationToken,
                jobId,
                quotas);

            Trace.TraceInformation("Job {0} quotas exceeded called", jobId);
        }

        /// <summary>
        /// Forwards the job's performance counters to the server along with the agent's
        /// authorization token.
        /// </summary>
        public static async Task AddJobPerformanceCounters(string jobId, BuildJobPerformanceCounterModel perfCounters)
        {
            Trace.TraceInformation("Add performance counters for job {0}", jobId);

            await hostAgentHub.Invoke("addJobPerformanceCounters",
                AppSettings.AuthorizationToken,
                jobId,
                perfCounters);

            Trace.TraceInformation("Performance counters for job {0} added", jobId);
        }

        /// <summary>
        /// Asks the server for the job's status and returns its string reply unchanged.
        /// </summary>
        public static async Task<string> GetJobStatus(string jobId)
        {
            var status = await hostAgentHub.Invoke<string>("getJobStatus",
                AppSettings.AuthorizationToken,
                jobId);

            return status;
        }

        /// <summary>
        /// Returns the pending source for this ping id, creating and storing it on first use. It
        /// has no cancellation, so only the server callback or PingLandeDex on timeout completes
        /// it.
        /// </summary>
        public static TaskCompletionSource<bool> HostPing(string pingId)
        {
            TaskCompletionSource<bool> tcs = null;
            if (!hostPingEvents.TryGetValue(pingId, out tcs))
            {
                tcs = new TaskCompletionSource<bool>();

                // clean up
                tcs.Task.ContinueWith(t =>
                {
                    hostPingEvents.TryRemove(pingId, out tcs);
                });

                hostPingEvents.TryAdd(pingId, tcs);
            }

            return tcs;
        }
        
        /// <summary>
        /// One waiter per worker id. It completes with the job handed to that worker by
        /// AssignJobToCloud or with null when the worker closes it, or is cancelled through the
        /// token. On completion the entry is removed and the token registration is disposed.
        /// </summary>
        public static TaskCompletionSource<HostAgentJobRequest> JobRequestReceived(string workerId, CancellationToken cancellationToken)
        {
            // A second call for a worker that already has a waiter gets the same source back, and
            // the second call's token is not registered.
            TaskCompletionSource<HostAgentJobRequest> tcs = null;
            if (!jobRequestEvents.TryGetValue(workerId, out tcs))
            {
                tcs = new TaskCompletionSource<HostAgentJobRequest>();

                // Cancelling the token completes the task as cancelled, which also runs the
                // cleanup below.
                var ctr = cancellationToken.Register(() =>
                {
                    tcs.TrySetCanceled();
                });

                // clean up
                tcs.Task.ContinueWith(t =>
                {
                    jobRequestEvents.TryRemove(workerId, out tcs);
                    // Disposing the registration detaches this source from the token, so a later
                    // cancel no longer reaches it.
                    ctr.Dispose();
                });

                jobRequestEvents.TryAdd(workerId, tcs);
            }

            return tcs;
        }

        /// <summary>
        /// Follows the JobRequestReceived pattern, keyed by job id and completed with true by the
        /// jobStarted callback; a repeat call for the same job returns the existing source and
        /// ignores its token.
        /// </summary>
        public static TaskCompletionSource<bool> JobStarted(string jobId, CancellationToken cancellationToken)
        {
            TaskCompletionSource<bool> tcs = null;
            if (!jobStartedEvents.TryGetValue(jobId, out tcs))
            {
                tcs = new TaskCompletionSource<bool>();

                var ctr = cancellationToken.Register(() =>
                {
                    tcs.TrySetCanceled();
                });

                // clean up
                tcs.Task.ContinueWith(t =>
                {
                    jobStartedEvents.TryRemove(jobId, out tcs);
                    ctr.Dispose();
                });

                jobStartedEvents.TryAdd(jobId, tcs);
            }

            return tcs;
        }

        /// <summary>
        /// Mirrors JobStarted for the jobFinished callback, with the same reuse and cleanup rules.
        /// </summary>
        public static TaskCompletionSource<bool> JobFinished(string jobId, CancellationToken cancellationToken)
        {
            TaskCompletionSource<bool> tcs = null;
            if (!jobFinishedEvents.TryGetValue(jobId, out tcs))
            {
                tcs = new TaskCompletionSource<bool>();

                var ctr = cancellationToken.Register(() =>
                {
                    tcs.TrySetCanceled();
                });

                // clean up
                tcs.Task.ContinueWith(t =>
                {
                    jobFinishedEvents.TryRemove(jobId, out tcs);
                    ctr.Dispose();
                });

                jobFinishedEvents.TryAdd(jobId, tcs);
            }

            return tcs;
        }

        #region Worker host connection
        /// <summary>
        /// Builds the connection, attaches state handlers, creates the hub proxies and registers
        /// their callbacks, then starts the connection. The SignalR client needs the proxies in
        /// place before Start, because a proxy created afterwards is not subscribed to its hub.
        /// </summary>
        private static async Task ConnectSignalR()
        {
            Trace.TraceInformation("Connecting to Host Agent Hub...");

            hubConnection = new HubConnection(AppSettings.LandeDexUrl);
            // Limits how long a single transport may take to connect to ten seconds.
            hubConnection.TransportConnectTimeout = TimeSpan.FromSeconds(10);

            hubConnection.StateChanged += hubConnection_StateChanged;
            hubConnection.Error += hubConnection_Error;
            hubConnection.ConnectionSlow += hubConnection_ConnectionSlow;
            hubConnection.Reconnecting += hubConnection_Reconnecting;
            hubConnection.Reconnected += hubConnection_Reconnected;
            hubConnection.Closed += hubConnection_Closed;

            hostAgentHub = hubConnection.CreateHubProxy("hostAgentHub");
            // The build job hub proxy is created only in simulation mode; it has to exist before
            // Start for calls through it to work.
            if (AppSettings.SimulationMode)
            {
                buildJobHub = hubConnection.CreateHubProxy("buildJobHub");
            }

            // handle ping callbacks
            hostAgentHub.On("pingHostAgentCallback", (string pingId) =>
            {
                Trace.TraceInformation("Ping back event: {0}", pingId);

                TaskCompletionSource<bool> tcs = null;
                // The IsCompleted check skips replies for pings that already timed out or were
                // already answered; an unknown ping id is ignored.
                if (hostPingEvents.TryGetValue(pingId, out tcs) &&
                !tcs.Task.IsCompleted)
                {
                    tcs.SetResult(true);
                }
            });

            // The handler awaits AssignJobToCloud, which throws for an unknown cloud id; otherwise
            // it hands the job to a waiting worker or sends it back to the server.
            hostAgentHub.On("assignJobToCloud", async (int buildCloudId, HostAgentJobRequest job) =>
            {
                Trace.TraceInformation("Assign job '{0}' to cloud {1}", job.JobId, buildCloudId);

                await AssignJobToCloud(buildCloudId, job);
            });

            hostAgentHub.On("jobStarted", (string jobId) =>
            {
                Trace.TraceInformation("Job started event: {0}", jobId);

                TaskCompletionSource<bool> tcs = null;
                // Only a waiter registered through JobStarted and still pending is completed; an
                // event for a job nobody is waiting on is logged and dropped.
                if (jobStartedEvents.TryGetValue(jobId, out tcs) &&
                    !tcs.Task.IsCompleted)
                {
                    tcs.SetResult(true);
                }
            });

            hostAgentHub.On("jobFinished", (string jobId) =>
            {
                Trace.TraceInformation("Job finished event: {0}", jobId);

                TaskCompletionSource<bool> tcs = null;
                // Same rule as for jobStarted, applied to waiters from JobFinished.
                if (jobFinishedEvents.TryGetValue(jobId, out tcs) &&
                    !tcs.Task.IsCompleted)
                {
                    tcs.SetResult(true);
                }
            });

            // process cloud events from LandeDex
            hostAgentHub.On("cloudAdded", (BuildCloudConfigurationModel cloudConfig) =>
            {
                Trace.TraceInformation("Cloud added event: {0}", cloudConfig.BuildCloudId);

                var cloudType = cloudConfig.CloudType;

                var newCloud = WorkerCloudFactory.CreateCloud(cloudType);
                newCloud.Configure(cloudConfig);

                // The indexer adds the entry for this id, or replaces an existing one, before the
                // new cloud is started.
                workerClouds[cloudConfig.BuildCloudId] = newCloud;
                newCloud.Start();

                Trace.TraceInformation("Cloud added: {0}", cloudConfig.BuildCloudId);
            });

            hostAgentHub.On("cloudUpdated", (BuildCloudConfigurationModel cloudConfig) =>
            {
                Trace.TraceInformation("Cloud updated event: {0}", cloudConfig.BuildCloudId);

                IWorkerCloud cloud = null;
                // An update for an id not in the table is only logged; a known cloud is
                // reconfigured and started again.
                workerClouds.TryGetValue(cloudConfig.BuildCloudId, out cloud);
                if (cloud != null)
                {
                    cloud.Configure(cloudConfig);
                    cloud.Start();
                }

                Trace.TraceInformation("Cloud updated: {0}", cloudConfig.BuildCloudId);
            });

            hostAgentHub.On("cloudDeleted", (BuildCloudConfigurationModel cloudConfig) =>
            {
                Trace.TraceInformation("Cloud deleted event: {0}", cloudConfig.BuildCloudId);

                IWorkerCloud workerCloud = null;
                // Removing the cloud first takes it out of the table, so AssignJobToCloud can no
                // longer route a job to it, before Delete runs.
                workerClouds.TryRemove(cloudConfig.BuildCloudId, out workerCloud);
                if (workerCloud != null)
                {
                    workerCloud.Delete();
                }

                Trace.TraceInformation("Cloud deleted: {0}", cloudConfig.BuildCloudId);
            });

            // Start is awaited last, so every handler is attached before the first server message
            // can arrive.
            await StartConnection();
        }

        private static void DisconnectSignalR()
        {
            try
            {
                hubConnection.Stop();
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error stopping Host Agent connection: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Runs one connect cycle: start the transport, register, set the connected flag, then run
        /// the first ping round. Any exception in these steps lands in the catch below.
        /// </summary>
        private static async Task StartConnection()
        {
            try
            {
                // connect to LandeDex
                var winVer = Environment.OSVersion.Version;
                IClientTransport transport;
                // Windows before version 6.2 has no built-in client WebSocket support. So 6.1 uses
                // server-sent events, while 6.2 and 10.0 use WebSockets.
                if (winVer.Major < 6 || (winVer.Major == 6 && winVer.Minor < 2))
                {
                    // websockets are not supported
                    transport = new ServerSentEventsTransport();
                }
                else
                {
                    // use web sockets
                    transport = new WebSocketTransport();
                }

                await hubConnection.Start(transport);

                // connection to LandeDex was successfull so register the host agent    
                await RegisterHostAgent();

                // set host connected flag
                hostConnected.Set();

                // start checking connection keep-alives
                await EnsureWorkerHostConnectionAlive();
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error connecting Host Agent to LandeDex: {0}", ex.Message);
                // An open connection whose registration failed is stopped, so the Closed handler
                // schedules a reconnect that registers again.
                DisconnectSignalR();
            }
        }

        /// <summary>
        /// Registration returns the server's list of clouds for this agent, which RegisterClouds
        /// then reconciles. Errors are logged and rethrown, so StartConnection's catch stops the
        /// connection.
        /// </summary>
        private static async Task RegisterHostAgent()
        {
            var authorizationToken = AppSettings.AuthorizationToken;

            Trace.TraceInformation("Registering Host Agent");

            try
            {
                // get all build clouds
                var registeredClouds = await hostAgentHub.Invoke<IList<BuildCloudConfigurationModel>>("registerHostAgent",
                    authorizationToken);

                Trace.TraceInformation("Host Agent registered");

                RegisterClouds(registeredClouds);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error registering Host Agent: {0}", ex.Message);
                throw;
            }
        }

        private static void hubConnection_ConnectionSlow()
        {
            Trace.TraceWarning("Host Agent connection is slow");
        }

        /// <summary>
        /// Only Connected and Connecting are acted on; Connecting clears the flag, so
        /// EnsureConnected waits until registration sets it again.
        /// </summary>
        private static void hubConnection_StateChanged(StateChange obj)
        {
            if (obj.NewState == ConnectionState.Connected)
            {
                Trace.TraceInformation("Host Agent connected via '{0}' protocol", hubConnection.Transport.Name);
            }
            else if (obj.NewState == ConnectionState.Connecting)
            {
                Trace.TraceInformation("Host Agent connection is starting");
                hostConnected.Reset();
            }
        }

        /// <summary>
        /// Sets the flag without registering again, then runs the ping check one second later on a
        /// pool thread, so the event handler itself returns at once.
        /// </summary>
        private static void hubConnection_Reconnected()
        {
            Trace.TraceInformation("Host Agent reconnected");

            // set host connected flag
            hostConnected.Set();

            // re-check the connection, starting after some delay
            Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(1));

                await EnsureWorkerHostConnectionAlive();
            });
        }

        private static void hubConnection_Reconnecting()
        {
            Trace.TraceWarning("Host Agent reconnecting");
            hostConnected.Reset();
        }

        /// <summary>
        /// Each Closed event arms the single reconnect timer for one shot ten seconds out; a Closed
        /// that arrives while a shot is pending just moves that shot later.
        /// </summary>
        private static void hubConnection_Closed()
        {
            Trace.TraceWarning("Host Agent has been disconnected from LandeDex");
            hostConnected.Reset();

            Trace.TraceInformation("Host Agent will try to reconnect in {0} seconds.", RECONNECT_INTERVAL.TotalSeconds);
            if (reconnectTimer == null)
            {
                // Created disabled, with -1 ms as both due time and period; only the Change call
                // below arms it.
                reconnectTimer = new System.Threading.Timer(async _ =>
                {
                    await StartConnection();
                },
                null,
                TimeSpan.FromMilliseconds(-1),
                TimeSpan.FromMilliseconds(-1));
            }

            reconnectTimer.Change(RECONNECT_INTERVAL, TimeSpan.Zero);
        }

        /// <summary>
        /// Logs the error and its inner message, if there is one, and changes no state; recovery is
        /// left to the Closed handler and the ping loop.
        /// </summary>
        private static void hubConnection_Error(Exception obj)
        {
            Trace.TraceError("Host Agent connection error: {0}, {1}", obj.Message, obj.InnerException != null ? obj.InnerException.Message : "");
        }

        /// <summary>
        /// Runs one ping round and schedules the next. It waits up to 20 s for hostConnected, then
        /// pings and waits up to 20 s for the reply, so a failed round takes about 40 s at worst.
        /// On success pingTimer is set for one minute. On failure the connection is stopped, Closed
        /// schedules a reconnect, and that reconnect's StartConnection begins pinging again.
        /// </summary>
        private static async Task EnsureWorkerHostConnectionAlive()
        {
            Trace.TraceInformation("Checking Host Agent connection");

            if (pingTimer == null)
            {
                // The timer's callback calls this method again, which turns single rounds into a
                // loop.
                pingTimer = new System.Threading.Timer(async _ =>
                {
                    await EnsureWorkerHostConnectionAlive();
                },
                null,
                TimeSpan.FromMilliseconds(-1),
                TimeSpan.FromMilliseconds(-1));
            }
            else
            {
                // stop the timer while the ping operation is executing
                pingTimer.Change(TimeSpan.FromMilliseconds(-1), TimeSpan.FromMilliseconds(-1));
            }

            bool callPing = await EnsureConnected();

            if (callPing)
            {
                // connection has been established, send ping
                callPing = await PingLandeDex();
            }

            if (callPing)
            {
                // no exception was raised, connection is alive
                Trace.TraceInformation("Host Agent connection is alive");

                // restart the wait timer for the next ping
                pingTimer.Change(PING_INTERVAL, TimeSpan.Zero);
            }
            else
            {
                Trace.TraceWarning("Host Agent connection is not responding on LandeDex events");

                try
                {
                    hostConnected.Reset();
                    // attempt to restart the connection, which will trigger reconnect
                    hubConnection.Stop();
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error stopping Host Agent connection: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns true only if the server's pingHostAgentCallback for this GUID arrives within 20
        /// seconds of the send; a timeout or a send error returns false.
        /// </summary>
        private static async Task<bool> PingLandeDex()
        {
            var pingId = Guid.NewGuid().ToString();
            var tcs = HostPing(pingId);
            var pingCallback = tcs.Task;
            
            try
            {
                await SendPing(pingId);

                var completedTask = await Task.WhenAny(pingCallback, Task.Delay(TimeSpan.FromSeconds(20)));
                if (completedTask == pingCallback)
                {
                    return true;
                }
                else
                {
                    // Completing the source on timeout runs HostPing's cleanup, which removes the
                    // entry, and marks the ping done, so a late reply is skipped by the
                    // IsCompleted check.
                    tcs.SetResult(false);
                }

                return false;
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error sending Host Agent ping: {0}", ex.Message);

                // exception occurred. don't call ping back
                return false;
            }
        }

        /// <summary>
        /// Each ping also carries a current availability record for every cloud, so the server's
        /// worker counts are refreshed about once a minute while the link is healthy.
        /// </summary>
        private static async Task SendPing(string pingId)
        {
            // communication to LandeDex is up, send ping
            await hostAgentHub.Invoke("PingLandeDex",
                AppSettings.AuthorizationToken,
                pingId,
                GetCloudsAvailability());
        }

        // ensures connection is up. waits some time for the registration to 
        // complete
        private static Task<bool> EnsureConnected()
        {
            // WaitOne blocks a thread, so it runs on a pool thread through Task.Run; the result is
            // true if the flag is set within 20 s and false otherwise.
            return Task.Run(() =>
            {
                if (hostConnected.WaitOne(TimeSpan.FromSeconds(20)))
                {
                    return true;
                }

                Trace.TraceWarning("Host Agent has not connected and registered in allotted time.");

                return false;
            });
        }
        #endregion

        #region Build cloud callbacks
        /// <summary>
        /// Hands the job to the next free worker of the cloud by completing that worker's pending
        /// JobRequestReceived waiter. If the cloud has no free worker or it has no waiter open, the
        /// job goes back to the server.
        /// </summary>
        private static async Task AssignJobToCloud(int buildCloudId, HostAgentJobRequest job)
        {
            // An unknown cloud id throws here, before any rescheduling happens.
            if (!workerClouds.ContainsKey(buildCloudId))
            {
                Trace.TraceError("AssignJobToCloud error: Cloud with ID {0} not found.", buildCloudId);
                throw new Exception(string.Format("Cloud with ID {0} not found.", buildCloudId));
            }

            // TrySetResult also fails when the worker's waiter was cancelled or completed between
            // the lookup and the hand-off, and that case reschedules the job too.
            var cloudClientId = workerClouds[buildCloudId].GetNextAvailableWorker();

            TaskCompletionSource<HostAgentJobRequest> tcs = null;
            // there's no build worker VM ready and waiting to accept this job
            // re-add it to job queue 
            if (cloudClientId == null || !jobRequestEvents.TryGetValue(cloudClientId, out tcs) || !tcs.TrySetResult(job))
            {
                await ReScheduleJob(job.JobId, buildCloudId);
            }
        }

        /// <summary>
        /// Sends the job back with the cloud's current available-worker count; an unknown
        /// buildCloudId throws KeyNotFoundException before anything is sent.
        /// </summary>
        public static async Task ReScheduleJob(string jobId, int buildCloudId)
        {
            Trace.TraceWarning("Re-scheduling job to a different cloud: '{0}'", jobId);
            await hostAgentHub.Invoke("ReScheduleJob",
                AppSettings.AuthorizationToken,
                jobId,
                workerClouds[buildCloudId].GetAvailableWorkers());
        }

        /// <summary>
        /// Pushes one cloud's worker count to the server outside the ping cycle.
        /// </summary>
        public static async Task UpdateCloudAvailability(int buildCloudId, int availableWorkers)
        {
            Trace.TraceInformation("Updating cloud availability (buildCloudId={0}): {1} worker(s)", buildCloudId, availableWorkers);

            await hostAgentHub.Invoke("UpdateCloudAvailability",
                AppSettings.AuthorizationToken,
                new BuildCloudAvailability
                {
                    BuildCloudId = buildCloudId,
                    AvailableWorkers = availableWorkers
                });
        }
        #endregion

        #region Fake cloud worker methods

        public class BuildJobContextModel
        {
            public string JobId { get; set; }
        }

        /// <summary>
        /// Relies on buildJobHub, which exists only in simulation mode. The method returns after
        /// the first invoke, and the simulated run continues on its own: runJob about 1 s later,
        /// then completeJob with "success" about 10 s after that, roughly 11 s after the call.
        /// </summary>
        public static async Task StartHyperVBuildWorkerJob(string workerId, string jobId)
        {
            Trace.TraceWarning("Simulating build agent started inside worker VM: '{0}'", workerId);

            await buildJobHub.Invoke("StartHyperVBuildWorkerJob", workerId);

            // start fake job
            Task.Delay(TimeSpan.FromSeconds(1)).ContinueWith(async t1 =>
            {
                Trace.TraceInformation("Fake build worker starts job: {0}", jobId);

                await buildJobHub.Invoke("runJob", jobId);

                // complete job after 10 seconds
                Task.Delay(TimeSpan.FromSeconds(10)).ContinueWith(async t2 =>
                {
                    Trace.TraceInformation("Fake build worker completes job: {0}", jobId);

                    await buildJobHub.Invoke("completeJob", jobId, "success");
                });
            });
        }
        #endregion

        #region Service private methods
        /// <summary>
        /// Builds one record per cloud in the table, so with no clouds the result is an empty
        /// array. Enumerating a ConcurrentDictionary doesn't throw if clouds are added or removed
        /// during the loop.
        /// </summary>
        private static BuildCloudAvailability[] GetCloudsAvailability()
        {
            var cloudsAvailability = new List<BuildCloudAvailability>();
            foreach (var cloud in workerClouds)
            {
                cloudsAvailability.Add(new BuildCloudAvailability
                {
                    BuildCloudId = cloud.Key,
                    AvailableWorkers = cloud.Value.GetAvailableWorkers()
                });
            }

            return cloudsAvailability.ToArray();
        }

        /// <summary>
        /// Reads every cloud subkey under the registry path and deserializes its Configuration
        /// JSON, skipping subkeys that lack that value. If the path is missing, it is created and
        /// an empty list is returned.
        /// </summary>
        private static IList<BuildCloudConfigurationModel> GetHostClouds()
        {
            string cloudsConfigJson;
            var registeredClouds = new List<BuildCloudConfigurationModel>();
            using (var cloudsRegKey = Registry.LocalMachine.OpenSubKey(HOST_CLOUDS_REGISTRY_KEYS, false))
            {
                // clouds
                if (cloudsRegKey != null)
                {
                    foreach (var cloudId in cloudsRegKey.GetSubKeyNames())
                    {
                        using (var cloudRegKey = cloudsRegKey.OpenSubKey(cloudId))
                        {
                            // The subkey name is not used; the cloud id comes from the JSON. A
                            // Configuration value that isn't a string makes the cast throw.
                            cloudsConfigJson = (string)cloudRegKey.GetValue("Configuration");
                            if (cloudsConfigJson != null)
                            {
                                registeredClouds.Add(JsonUtility.Deserialize<BuildCloudConfigurationModel>(cloudsConfigJson));
                            }
                        }
                    }
                }
                else
                {
                    Registry.LocalMachine.CreateSubKey(HOST_CLOUDS_REGISTRY_KEYS);
                }
            }

            return registeredClouds;
        }
        #endregion
    }
}
