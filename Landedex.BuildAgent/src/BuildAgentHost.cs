/*
 * Drives the agent from boot to a running build. Start's background sequence reads the mode from
 * settings and, in HyperV mode, applies a static IP from values the host writes under the registry
 * External key. It then starts the API server, polls the registry until the host or the cloud
 * signals readiness, and finally hands StartBuild to the hub client as the job callback.
 * StartBuild loads the job into the shared build context, saves it in build state and starts the
 * runner. Stop snapshots the process environment into the same state, but only once a job has been
 * saved.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using Landedex.Models;
using Microsoft.Win32;
using System.Collections.Generic;

namespace Landedex.BuildAgent
{
    public class BuildAgentHost : IBuildAgentHost 
    {
        private IApiServer apiServer;
        private IBuildRunner buildRunner;
        private IApplicationSettings appSettings;
        private IBuildContext context;
        private IBuildState state;
        private IBuildJobHubClient jobHubClient;

        public BuildAgentHost(
            IApiServer apiServer, 
            IBuildRunner buildRunner, 
            IApplicationSettings appSettings, 
            IBuildContext context, 
            IBuildState state,
            IBuildJobHubClient jobHubClient)
        {
            this.apiServer = apiServer;
            this.buildRunner = buildRunner;
            this.appSettings = appSettings;
            this.context = context;
            this.state = state;
            this.jobHubClient = jobHubClient;
        }

        /// <summary>
        /// The startup sequence runs in the background in a fixed order: configure the NIC, start
        /// the API, wait for the host or cloud, then connect to the hub. Failures in this sequence
        /// are traced and release a blocked Start.
        /// </summary>
        public void Start(string[] args)
        {
            Trace.TraceInformation("Build Agent Host start");

            // Set only by the continuation when the startup task faults, so a blocked Start can
            // return instead of waiting for BuildCompleted forever.
            var startupFailed = new ManualResetEvent(false);
            // Task.Run unwraps the async lambda, so the continuation sees a fault from any step,
            // including the awaited waits and the hub connection.
            Task.Run(async () =>
                {
                    if (appSettings.Mode == BuildAgentMode.HyperV)
                    {
                        // Reconfiguration is skipped only when the variable reads "true" in any
                        // case; absence or any other value leads to ConfigureNetworkAdapter.
                        if ("true".Equals(Environment.GetEnvironmentVariable("LANDEDEX_BUILD_AGENT_HYPERV_NIC_CONFIGURED"), StringComparison.OrdinalIgnoreCase))
                        {
                            Trace.TraceInformation("NIC is already configured");
                        }
                        else
                        {
                            ConfigureNetworkAdapter();
                        }
                    }

                    // The API starts before the mode-specific wait, so with ApiServer its URL is
                    // already in the environment and the build context while waiting and when the
                    // hub connects.
                    apiServer.Start();

                    if (appSettings.Mode == BuildAgentMode.HyperV)
                    {
                        // HyperV writes its started flag before polling for StartJob; a mode other
                        // than HyperV or Cloud goes straight to the hub.
                        NotifyHyperVHostWorkerStarted();
                        await WaitHyperVHostToStartJob();
                    }
                    else if (appSettings.Mode == BuildAgentMode.Cloud)
                    {
                        await WaitAzureCloudToConfigureBuildAgent();
                    }

                    await jobHubClient.Connect(StartBuild, args);
                })
                .ContinueWith(t =>
                {
                    // Only faults are handled; a canceled or successful task leaves startupFailed
                    // unset, so a blocked Start keeps waiting for BuildCompleted.
                    if (t.IsFaulted)
                    {
                        Trace.TraceError("Error starting Build Agent: {0}", t.Exception);
                        startupFailed.Set();
                    }
                });

            // When arguments are given, this method blocks until the build signals completion
            // or the startup sequence fails.
            // Without arguments it returns at once.
            if (args != null && args.Length > 0)
            {                
                WaitHandle.WaitAny(new WaitHandle[] { context.BuildCompleted, startupFailed });
            }
        }

        public void Stop()
        {
            Trace.TraceInformation("Build Agent Host stop");

            // Only StartBuild stores BuildContext, so a stop before any job arrives leaves state
            // untouched.
            if (state.GetValue("BuildContext") != null)
            {
                Trace.TraceInformation("Serialize environment variables");
            
                // Copies every process variable, including LANDEDEX_API_URL set by the API server,
                // into a string dictionary that JsonUtility can serialize.
                var dictionary = Environment.GetEnvironmentVariables();
                // Case-insensitive keys match how Windows treats variable names.
                var serializableDictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var key in dictionary.Keys)
                {
                    serializableDictionary[(string)key] = (dictionary[key] as string);
                }

                state.SetValue("EnvironmentVariables", JsonUtility.Serialize(serializableDictionary));
            }
        }

        void StartBuild(BuildJobContextModel buildContext)
        {
            Trace.TraceInformation("Build job started: {0}", buildContext.JobId);

            // Load runs before the model is serialized, so the saved copy holds null in place of
            // any Xamarin credentials Load cleared. It also runs before the runner starts, so the
            // runner sees the loaded job.
            context.Load(buildContext);
            state.SetValue("BuildContext", JsonUtility.Serialize(buildContext));

            buildRunner.Start();
        }

        private void ConfigureNetworkAdapter()
        {
            // Null means nothing to apply: no External key, a dynamic IP, or no IP within the
            // polling limit; the adapters are then left as they are.
            var nicSettings = GetVmNicSettings();
            if (nicSettings == null)
            {
                return;
            }

            Trace.TraceInformation("On-premise mode - configure virtual machine networking settings");

            Trace.TraceInformation("Network adapter settings found in KVP store:");
            Trace.TraceInformation("  IPAddress: {0}", nicSettings.IpAddress);
            Trace.TraceInformation("  SubnetMask: {0}", nicSettings.SubnetMask);
            Trace.TraceInformation("  DefaultGateway: {0}", nicSettings.DefaultGateway);
            Trace.TraceInformation("  DnsServerPrimary: {0}", nicSettings.DnsServerPrimary);
            Trace.TraceInformation("  DnsServerSecondary: {0}", nicSettings.DnsServerSecondary);

            // Connects to the local WMI root\cimv2 namespace with default connection options
            // before querying adapters.
            var connectionOptions = new ConnectionOptions();
            var scope = new ManagementScope("root\\cimv2", connectionOptions);
            scope.Connect();

            var query = new ObjectQuery("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = True");
            var searcher = new ManagementObjectSearcher(scope, query);
            // Adapters are visited in the order WMI returns them; the loop ends after the first
            // one not excluded as an HNS internal NAT connection.
            foreach (ManagementObject adapter in searcher.Get())
            {
                string nicName = null;

                // If several related adapters are returned, the last one's NetConnectionID is
                // kept.
                foreach (var associatedAdapter in adapter.GetRelated("Win32_NetworkAdapter"))
                {
                    nicName = (string)associatedAdapter["NetConnectionID"];
                }

                // exclude NAT connections
                if (nicName.StartsWith("vEthernet (HNS Internal NIC)", StringComparison.OrdinalIgnoreCase))
                    continue;

                Trace.TraceInformation("Configuring NIC: {0}", nicName);

                // Each WMI call is tried up to three times, pausing 5 seconds after every non-zero
                // ReturnValue; after a third failure the code moves on without throwing. Example:
                // results 1, 1, 0 succeed on attempt 3 after 10 seconds of delay.
                for (int i = 0; i < 3; i++)
                {
                    var setIPAddressParams = adapter.GetMethodParameters("EnableStatic");
                    setIPAddressParams["IPAddress"] = new[] { nicSettings.IpAddress };
                    setIPAddressParams["SubnetMask"] = new[] { nicSettings.SubnetMask };

                    // ReturnValue 0 is success; any other value is traced with the attempt number
                    // and retried.
                    var result = (uint)adapter.InvokeMethod("EnableStatic", setIPAddressParams, null)["ReturnValue"];
                    if (result != 0)
                    {
                        Trace.TraceInformation("EnableStatic (attempt {0}) returned: {1}", i + 1, result);
                        // Blocks the background thread, since this method is synchronous.
                        Task.Delay(TimeSpan.FromSeconds(5)).Wait();
                    }
                    else
                    {
                        Trace.TraceInformation("EnableStatic: Success");
                        break;
                    }
                }

                for (int i = 0; i < 3; i++)
                {
                    var setGatewaysParams = adapter.GetMethodParameters("SetGateways");
                    setGatewaysParams["DefaultIPGateway"] = new[] { nicSettings.DefaultGateway };
                    // One gateway with cost metric 1, using the same retry scheme.
                    setGatewaysParams["GatewayCostMetric"] = new[] { 1 };

                    var result = (uint)adapter.InvokeMethod("SetGateways", setGatewaysParams, null)["ReturnValue"];
                    if (result != 0)
                    {
                        Trace.TraceInformation("SetGateways (attempt {0}) returned: {1}", i + 1, result);
                        Task.Delay(TimeSpan.FromSeconds(5)).Wait();
                    }
                    else
                    {
                        Trace.TraceInformation("SetGateways: Success");
                        break;
                    }
                }

                // Null or empty entries are dropped: with only the secondary set, it alone becomes
                // the list, and with neither set the DNS settings are not touched.
                var dnsServerSearchOrder = new List<string>();
                if (!string.IsNullOrEmpty(nicSettings.DnsServerPrimary))
                {
                    dnsServerSearchOrder.Add(nicSettings.DnsServerPrimary);
                }
                if (!string.IsNullOrEmpty(nicSettings.DnsServerSecondary))
                {
                    dnsServerSearchOrder.Add(nicSettings.DnsServerSecondary);
                }

                if (dnsServerSearchOrder.Count > 0)
                {
                    // Servers are sent in primary-then-secondary order, with the same retry
                    // scheme.
                    for (int i = 0; i < 3; i++)
                    {
                        var setDnsParams = adapter.GetMethodParameters("SetDNSServerSearchOrder");
                        setDnsParams["DNSServerSearchOrder"] = dnsServerSearchOrder.ToArray();

                        var result = (uint)adapter.InvokeMethod("SetDNSServerSearchOrder", setDnsParams, null)["ReturnValue"];
                        if (result != 0)
                        {                            
                            Trace.TraceInformation("SetDNSServerSearchOrder (attempt {0}) returned: {1}", i + 1, result);
                            Task.Delay(TimeSpan.FromSeconds(5)).Wait();
                        }
                        else
                        {
                            Trace.TraceInformation("SetDNSServerSearchOrder: Success");
                            break;
                        }
                    }
                }

                // Changed only when the host's NetworkDisableNetbios value is "true" in any case.
                if (nicSettings.DisableNetbios)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        // Disable NetBIOS over TCP/IP
                        var setTcpipNetbios = adapter.GetMethodParameters("SetTcpipNetbios");
                        setTcpipNetbios["TcpipNetbiosOptions"] = 2;

                        var result = (uint)adapter.InvokeMethod("SetTcpipNetbios", setTcpipNetbios, null)["ReturnValue"];
                        if (result != 0)
                        {
                            Trace.TraceInformation("SetTcpipNetbios (attempt {0}) returned: {1}", i + 1, result);
                            Task.Delay(TimeSpan.FromSeconds(5)).Wait();
                        }
                        else
                        {
                            Trace.TraceInformation("SetTcpipNetbios: Success");
                            break;
                        }
                    }
                }

                // configure the first NIC found
                break;
            }
        }

        private VmNicSettings GetVmNicSettings()
        {
            // Polls up to 20 times with a one-second pause after each miss, so it gives up after
            // about 20 seconds and returns null.
            for (int i = 0; i < 20; i++)
            {
                using (var externalKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Virtual Machine\External"))
                {
                    if (externalKey != null)
                    {
                        // A present NetworkIpAddress wins over DynamicIP; the other values may
                        // each be null.
                        var ipAddress = (string)externalKey.GetValue("NetworkIpAddress");
                        if (ipAddress != null)
                        {
                            return new VmNicSettings
                            {
                                IpAddress = ipAddress,
                                SubnetMask = (string)externalKey.GetValue("NetworkSubnetMask"),
                                DefaultGateway = (string)externalKey.GetValue("NetworkDefaultGateway"),
                                DnsServerPrimary = (string)externalKey.GetValue("NetworkDnsServerPrimary"),
                                DnsServerSecondary = (string)externalKey.GetValue("NetworkDnsServerSecondary"),
                                DisableNetbios = "true".Equals((string)externalKey.GetValue("NetworkDisableNetbios"), StringComparison.OrdinalIgnoreCase)
                            };
                        }
                        // DynamicIP without NetworkIpAddress ends the wait at once; if neither
                        // value exists yet the loop polls again.
                        if (externalKey.GetValue("DynamicIP") != null)
                        {
                            // Not using static IP on the host
                            return null;
                        }
                    }
                    else
                    {
                        // No external NIC configured
                        return null;
                    }
                }
                Task.Delay(TimeSpan.FromSeconds(1)).Wait();
            }
            // Reached only after 20 polls with neither value present.
            return null;
        }

        private void NotifyHyperVHostWorkerStarted()
        {
            Trace.TraceInformation("Notifying Hyper-V host that worker has started.");

            // Opened writable so WorkerStarted can be set to "true" under the Auto key.
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Virtual Machine\Auto", true))
            {
                key.SetValue("WorkerStarted", "true");
            }
        }

        private async Task WaitHyperVHostToStartJob()
        {
            Trace.TraceInformation("Waiting KVP from Hyper-V host to start a new build...");

            using (var hostKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Virtual Machine\External"))
            {
                // A missing External key throws, which faults the startup task and sets
                // startupFailed in Start.
                if (hostKey == null)
                {
                    throw new InvalidOperationException(@"'SOFTWARE\Microsoft\Virtual Machine\External' key was not found.");
                }

                while (true)
                {
                    // A missing StartJob value counts as "false"; only "true" in any case ends the
                    // loop, and there is no timeout.
                    var startJob = ((string)hostKey.GetValue("StartJob", "false")).Equals("true", StringComparison.OrdinalIgnoreCase);
                    if (startJob)
                    {
                        Trace.TraceInformation("Got KVP from Hyper-V host to start a new build.");

                        return;
                    }

                    // Awaits instead of blocking, so no thread is held for the unbounded wait.
                    await Task.Delay(TimeSpan.FromSeconds(1));
                }
            }
        }

        private async Task WaitAzureCloudToConfigureBuildAgent()
        {
            Trace.TraceInformation("Waiting Azure cloud to configure Build Agent settings...");

            using (var settingsKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\LandeDex\Build Agent"))
            {
                if (settingsKey == null)
                {
                    // As with the External key, a missing key faults startup.
                    throw new InvalidOperationException(@"'HKLM:SOFTWARE\LandeDex\Build Agent' key was not found.");
                }

                while (true)
                {
                    // Any non-empty WorkerId ends the wait, and a missing value counts as empty.
                    // Environment overrides from ApplicationSettings are not consulted here; only
                    // the registry value counts.
                    var workerId = (string)settingsKey.GetValue("WorkerId", "");
                    if (workerId != "")
                    {
                        Trace.TraceInformation("Build Agent settings received.");
                        return;
                    }

                    await Task.Delay(TimeSpan.FromSeconds(1));
                }
            }
        }
    }
}
