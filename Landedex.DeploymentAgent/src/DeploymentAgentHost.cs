/*
 * Keeps a SignalR connection to the LandeDex server, registers the agent with the environment
 * access key, and runs deployments the server pushes via "startDeployment". The agentConnected
 * event gates every outgoing hub call: EnsureConnected waits up to 20 seconds for it. The event is
 * set after registration or reconnect and reset while connecting, reconnecting or closed. Two
 * one-shot timers drive recovery: reconnectTimer restarts the connection 60 seconds after Closed.
 * pingTimer pings the server and waits for a matching "pingAgentBack" echo, then rechecks in 20
 * minutes or stops the connection so Closed schedules a reconnect. Start must run first because it
 * creates the connection, proxies and timers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Landedex.Deploy;
using Landedex.Deploy.Applications;
using Landedex.RemoteConsole;
using Landedex.Services;
using Autofac;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Microsoft.Owin.Hosting;

namespace Landedex.DeploymentAgent
{
    public class DeploymentAgentHost : IDeploymentAgentHost, IRemoteConsoleClient, IDeploymentJobHubClient
    {
        private HubConnection hubConnection;

        private IHubProxy agentHub;
        private IHubProxy deploymentJobHub;

        private IApplicationSettings appSettings;
        private IApiServer apiServer;
        private ILifetimeScope parentScope;

        /// <summary>
        /// Manual reset, so every waiting caller is released while connected, not just one.
        /// </summary>
        private EventWaitHandle agentConnected = new EventWaitHandle(false, EventResetMode.ManualReset);
        private TimeSpan RECONNECT_INTERVAL = TimeSpan.FromSeconds(60);
        private Timer reconnectTimer;

        private TimeSpan PING_INTERVAL = TimeSpan.FromMinutes(20);
        /// <summary>
        /// Shorter check used once a connection attempt begins, so an attempt that never completes
        /// is noticed after 5 minutes.
        /// </summary>
        private TimeSpan CONNECTING_PING_INTERVAL = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Set by the "pingAgentBack" handler when the echoed id matches the current PingId.
        /// </summary>
        private EventWaitHandle pingReceived = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// PingId is written on the ping timer thread and read on the hub callback thread, hence
        /// the lock.
        /// </summary>
        private object _pingLock = new object();
        private string _pingId;

        private int DEFAULT_JOB_TIMEOUT_MINUTES = 20;

        private string PingId
        {
            get
            {
                lock (_pingLock)
                {
                    return _pingId;
                }
            }
            set
            {
                lock (_pingLock)
                {
                    _pingId = value;
                }
            }
        }

        private Timer pingTimer;

        public DeploymentAgentHost(IApiServer apiServer, IApplicationSettings appSettings, ILifetimeScope parentScope)
        {
            this.apiServer = apiServer;
            this.parentScope = parentScope;
            this.appSettings = appSettings;
        }

        public async void Start()
        {
            Trace.TraceInformation("Starting Agent host");

            // Started first so its URL environment variable exists before any deployment runs.
            apiServer.Start();

            hubConnection = new HubConnection(appSettings.GetSetting(Setting.ApplicationUrl));
            hubConnection.StateChanged += hubConnection_StateChanged;
            hubConnection.Error += hubConnection_Error;
            hubConnection.ConnectionSlow += hubConnection_ConnectionSlow;
            hubConnection.Reconnecting += hubConnection_Reconnecting;
            hubConnection.Reconnected += hubConnection_Reconnected;
            hubConnection.Closed += hubConnection_Closed;

            var webProxy = appSettings.GetWebProxy();
            if (webProxy != null)
            {
                hubConnection.Proxy = webProxy;
            }
            
            // Hub proxies and their handlers are created before the connection starts, as the
            // SignalR client requires.
            agentHub = hubConnection.CreateHubProxy("agentHub");
            deploymentJobHub = hubConnection.CreateHubProxy("deploymentJobHub");

            agentHub.On<AgentDeploymentContext>("startDeployment", async agentContext =>
            {
                try
                {
                    // Failures are traced here so they do not escape into the SignalR callback.
                    await StartDeployment(agentContext);
                }
                catch (Exception e)
                {
                    Trace.TraceError("Deployment error (JobId={0}): {1}", agentContext.JobId, e.ToString());
                }
            });

            agentHub.On<string>("pingAgentBack", pingId =>
            {
                // Echoes of earlier pings carry old ids and are ignored.
                if (PingId == pingId)
                {
                    pingReceived.Set();
                }
            });

            // Both timers start disabled (-1 ms is infinite) and are armed later through Change.
            reconnectTimer = new Timer(async _ =>
            {
                await StartConnection();
            }, null, TimeSpan.FromMilliseconds(-1), TimeSpan.FromMilliseconds(-1));

            pingTimer = new Timer(_ =>
            {
                EnsureAgentConnectionAlive();
            }, null, TimeSpan.FromMilliseconds(-1), TimeSpan.FromMilliseconds(-1));

            await StartConnection();
        }

        private async Task StartConnection()
        {
            try
            {
                Trace.TraceInformation("Start connecting Agent to LandeDex");

                var osVersion = Environment.OSVersion.Version;

                IClientTransport clientTransport = 
                    osVersion.Major < 6 || osVersion.Minor < 2 ? new ServerSentEventsTransport() : new WebSocketTransport();

                await hubConnection.Start(clientTransport);

                // The agent counts as connected only after the hub starts and registration
                // succeeds.
                await RegisterDeploymentAgent();

                agentConnected.Set();

                // Checks the new connection right away with a ping.
                EnsureAgentConnectionAlive(TimeSpan.Zero);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error connecting Agent to LandeDex: {0}", ex.Message);

                // An open connection whose registration failed is stopped, so the Closed handler
                // schedules a reconnect that registers again.
                try
                {
                    hubConnection.Stop();
                }
                catch (Exception stopEx)
                {
                    Trace.TraceError("Error stopping Agent connection: {0}", stopEx.Message);
                }
            }
        }

        private async Task RegisterDeploymentAgent()
        {
            try
            {
                Trace.TraceInformation("Registering Agent");

                var environmentAccessKey = appSettings.GetSetting(Setting.EnvironmentAccessKey);

                await agentHub.Invoke("subscribeAgentEvents", environmentAccessKey);

                Trace.TraceInformation("Agent successfully registered");
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error registering Agent: {0}", ex.Message);
                // Rethrown so StartConnection skips setting agentConnected and stops the
                // connection.
                throw;
            }
        }

        void hubConnection_ConnectionSlow()
        {
            Trace.TraceWarning("Agent connection is slow");
        }

        void hubConnection_StateChanged(StateChange obj)
        {
            if (obj.NewState == ConnectionState.Connected)
            {
                Trace.TraceInformation("Agent connected via '{0}' protocol", hubConnection.Transport.Name);
            }
            else if (obj.NewState == ConnectionState.Connecting)
            {
                Trace.TraceInformation("Agent connection is starting");

                agentConnected.Reset();

                // If the attempt is still not connected 5 minutes later, the ping check fails and
                // stops the connection, which leads to a reconnect.
                EnsureAgentConnectionAlive(CONNECTING_PING_INTERVAL);
            }
        }

        void hubConnection_Reconnected()
        {
            Trace.TraceInformation("Agent reconnected");

            agentConnected.Set();

            // Verifies the restored connection immediately with a ping.
            EnsureAgentConnectionAlive(TimeSpan.Zero);
        }

        void hubConnection_Reconnecting()
        {
            Trace.TraceWarning("Agent reconnecting");

            agentConnected.Reset();
        }

        void hubConnection_Closed()
        {
            Trace.TraceWarning(string.Join("\n", new[]
            {
                "Agent has been disconnected from LandeDex",
                "Most common reasons LandeDex deployment agent can't connect are network connectivity, SSL issues and wrong environment access key",
                "Please try the following:",
                string.Format("Run \"Test-NetConnection -ComputerName {0} -Port 443\" to isolate network issues", new Uri(appSettings.GetSetting(Setting.ApplicationUrl)).Host),
                string.Format("Run \"Invoke-WebRequest -Uri '{0}' -Method Get\" to isolate SSL issues", appSettings.GetSetting(Setting.ApplicationUrl)),
                string.Format("Ensure that \"{0}\" registry value (under HKEY_LOCAL_MACHINE\\SOFTWARE\\LandeDex\\DeploymentAgent) is correct (the same as in respective Environment settings)", Setting.EnvironmentAccessKey)
            }));

            agentConnected.Reset();

            Trace.TraceInformation("Agent will try to reconnect in {0} seconds.", RECONNECT_INTERVAL.TotalSeconds);

            // A zero period makes this a single reconnect attempt 60 seconds from now; the next
            // Closed event arms it again.
            reconnectTimer.Change(RECONNECT_INTERVAL, TimeSpan.Zero);
        }

        void hubConnection_Error(Exception obj)
        {
            Trace.TraceError("Agent connection error: {0}, {1}", obj.Message, obj.InnerException != null ? obj.InnerException.Message : "");
        }

        private async Task StartDeployment(AgentDeploymentContext agentContext)
        {
            //read timeout from settings
            var timeoutValue = DEFAULT_JOB_TIMEOUT_MINUTES;
            int timeoutSetting;
            // DeploymentJobTimeout "45" gives 45 minutes; a missing or non-numeric value keeps 20.
            if (int.TryParse(appSettings.GetSetting(Setting.DeploymentJobTimeout), out timeoutSetting))
            {
                timeoutValue = timeoutSetting;
            }
            var cts = new CancellationTokenSource(TimeSpan.FromMinutes(timeoutValue));

            DeploymentContext context = null;
            JobRemoteConsole console = null;

            bool deploymentSucceeded = true;

            try
            {
                Trace.TraceInformation("Deployment job started: {0}", agentContext.JobId);

                // The server creates a job for this machine under the pushed job id, and the
                // returned id is used for console output and completion.
                var jobId = await CreateDeploymentJob(agentContext.JobId);

                context = new DeploymentContext();
                context.JobId = jobId;
                console = new JobRemoteConsole(context.JobId, this, cts.Token);

                console.WriteLine("Deployment job started");

                context.AccountName = agentContext.AccountName;

                context.ProjectId = agentContext.ProjectId;
                context.ProjectName = agentContext.ProjectName;
                context.ProjectSlug = agentContext.ProjectSlug;

                context.BuildId = agentContext.BuildId;
                context.BuildNumber = agentContext.BuildNumber;
                context.BuildVersion = agentContext.BuildVersion;
                context.BuildJobId = agentContext.BuildJobId;

                context.RepositoryName = agentContext.RepositoryName;
                context.RepositoryBranch = agentContext.RepositoryBranch;
                context.RepositoryTag = agentContext.RepositoryTag;
                context.RepositoryCommitId = agentContext.RepositoryCommitId;
                context.RepositoryCommitAuthorName = agentContext.RepositoryCommitAuthorName;
                context.RepositoryCommitAuthorEmail = agentContext.RepositoryCommitAuthorEmail;
                context.RepositoryCommitTimestamp = agentContext.RepositoryCommitTimestamp;
                context.RepositoryCommitMessage = agentContext.RepositoryCommitMessage;

                foreach (var variable in agentContext.EnvironmentVariables)
                {
                    // Indexer assignment, so a repeated variable name keeps the last value.
                    context.EnvironmentVariables[variable.Name] = variable.Value;
                }

                // Provider setting names are matched ignoring case; duplicates keep the last
                // value.
                var providerSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var attribute in agentContext.ProviderSettings)
                {
                    providerSettings[attribute.Name] = attribute.Value;
                }

                foreach (var artifact in agentContext.Artifacts)
                {
                    context.Artifacts.Add(artifact);
                }

                // The child scope disposes the provider and its dependencies when the deployment
                // ends.
                using (var scope = parentScope.BeginLifetimeScope())
                {
                    var deploymentProvider = scope.Resolve<AgentDeploymentProvider>();
                    await deploymentProvider.Deploy(new DeploymentConsole(console), context, providerSettings, cts.Token);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceInformation("Deployment job {0} error: {1}", agentContext.JobId, ex.Message);

                // If CreateDeploymentJob failed, context and console are still null here.
                console.WriteLine(ex.Message, ConsoleColor.White, ConsoleColor.Red);

                deploymentSucceeded = false;
            }
            finally
            {
                // Pending console output is sent before the job is marked complete.
                await console.WaitSendComplete();

                // Reports "failed" only when an exception reached the catch block above.
                await CompleteJob(context.JobId, deploymentSucceeded ? "success" : "failed");

                cts.Cancel();
            }

            Trace.TraceInformation("Deployment job finished: {0}", agentContext.JobId);
        }

        private void EnsureAgentConnectionAlive(TimeSpan dueTime)
        {
            // A due time of zero runs the check now, and a zero period makes the timer fire once.
            pingTimer.Change(dueTime, TimeSpan.Zero);
        }

        /// <summary>
        /// Runs on the timer thread and can block about 60 seconds: up to 20 s for the connection,
        /// 20 s for the ping call and 20 s for the echo.
        /// </summary>
        private void EnsureAgentConnectionAlive()
        {
            Trace.TraceInformation("Checking Agent connection");

            var agentPingResult = false;
            try
            {
                agentPingResult = PingAgent();
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error sending ping to LandeDex: {0}", ex.ToString());
            }

            if (agentPingResult)
            {
                Trace.TraceInformation("Agent connection is alive");
                // Only a successful ping reschedules the check; after a failure it is rearmed by
                // the next connect or reconnect.
                EnsureAgentConnectionAlive(PING_INTERVAL);
                return;
            }

            //agent can't send/receive ping messages, close and try to reconnect
            Trace.TraceWarning("Agent connection is not responding on LandeDex events");

            try
            {
                agentConnected.Reset();
                // Stopping raises Closed, which schedules the reconnect.
                hubConnection.Stop();
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error stopping Agent connection: {0}", ex.Message);
            }
        }

        private bool PingAgent()
        {
            // A fresh id per ping keeps a late echo from an earlier ping from counting.
            PingId = Guid.NewGuid().ToString();

            if (!SendPing(PingId))
            {
                return false;
            }

            return pingReceived.WaitOne(TimeSpan.FromSeconds(20));
        }

        private Task<string> CreateDeploymentJob(string parentJobId)
        {
            EnsureConnected();

            var environmentAccessKey = appSettings.GetSetting(Setting.EnvironmentAccessKey);

            // Sends the machine name so the server can tell which agent runs the job.
            return agentHub.Invoke<string>("createDeploymentJob", environmentAccessKey, parentJobId, Environment.MachineName);
        }

        private Task CompleteJob(string jobId, string status)
        {
            EnsureConnected();

            return deploymentJobHub.Invoke("CompleteJob", jobId, status);
        }

        Task IRemoteConsoleClient.ConsoleWrite(string jobId, JobWriteConsoleEventArgs args)
        {
            EnsureConnected();

            return deploymentJobHub.Invoke("WriteConsole", jobId, args);
        }

        Task<bool> IDeploymentJobHubClient.RunOncePerDeployment(string jobId, string blockName)
        {
            EnsureConnected();

            return deploymentJobHub.Invoke<bool>("RunOncePerDeployment", jobId, blockName);
        }

        private bool SendPing(string pingId)
        {
            // Reset before sending, so only an echo of this ping can set it.
            pingReceived.Reset();

            if (!EnsureConnected())
            {
                Trace.TraceWarning("Agent was disconnected while trying to ping LandeDex");
                return false;
            }

            var environmentAccessKey = appSettings.GetSetting(Setting.EnvironmentAccessKey);
            // Wait returns false on timeout; a failed call throws, and EnsureAgentConnectionAlive
            // catches that.
            var invokeResult = agentHub.Invoke("agentPing", environmentAccessKey, pingId).Wait(TimeSpan.FromSeconds(20));
            if (!invokeResult)
            {
                Trace.TraceWarning("Timeout sending ping to LandeDex");
                return false;
            }

            return true;
        }

        private bool EnsureConnected()
        {
            // Returns at once while connected; otherwise blocks the caller for up to 20 seconds.
            bool result = agentConnected.WaitOne(TimeSpan.FromSeconds(20));
            if (!result)
            {
                Trace.TraceWarning("Agent has not connected and registered in allotted time.");
            }
            return result;
        }
    }
}
