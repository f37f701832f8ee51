// Stand-in for the client of Microsoft's Web Deploy service (msdeploy), which is not served here:
// the members the WebDeploy provider calls. The remote server is a folder on this machine: one per
// server (ComputerName, with characters other than letters, digits, '.' and '-' as '_') under the
// folder LANDEDEX_WEBDEPLOY_ROOT names (default: landedex-webdeploy in the temp folder), one per site
// within it. A content sync is handed on to the Web Deploy stand-in (Microsoft.Web.Deployment), from
// a package to the site its "IIS Web Application Name" parameter names, or from a folder to the site
// given. A runCommand source runs its command with /bin/sh in the server's folder. Credentials and
// retry settings are not used.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using WebDeployment = Microsoft.Web.Deployment;

namespace Landedex.Deploy.WebDeploy.Client
{
    public class DeploymentSyncOptions
    {
        public bool DoNotDeleteRule { get; set; }
        public bool AppOfflineRule { get; set; }
        public bool UseChecksum { get; set; }
    }

    public class DeploymentTraceEventArgs
    {
        public TraceLevel EventLevel { get; set; }
        public string Message { get; set; }
    }

    public class DeploymentBaseOptions
    {
        public int RetryAttempts { get; set; } = 5;
        public int RetryInterval { get; set; } = 1000;
        public List<DeploymentSkipDirective> SkipDirectives { get; } = new List<DeploymentSkipDirective>();
        public TraceLevel TraceLevel { get; set; }
        public Action<DeploymentTraceEventArgs> Trace { get; set; }
        public string ComputerName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string AuthenticationType { get; set; }
        public bool ContentLibExtension { get; set; }
    }

    public class DeploymentSkipDirective
    {
        public DeploymentSkipDirective(string name, string directive, bool enabled)
        {
            Name = name;
            Directive = directive;
            Enabled = enabled;
        }

        public string Name { get; }
        public string Directive { get; }
        public bool Enabled { get; }
    }

    public class DeploymentProviderOptions
    {
        public DeploymentProviderOptions(string factoryName, string path)
        {
            Name = factoryName;
            Path = path;
        }

        public string Name { get; }
        public string Path { get; }
        public IDictionary<string, object> ProviderSettings { get; } = new Dictionary<string, object>();
    }

    public class DeploymentChangeSummary
    {
        public int TotalChanges => ObjectsAdded + ObjectsDeleted + ObjectsUpdated;
        public int ObjectsAdded { get; set; }
        public int ObjectsDeleted { get; set; }
        public int ObjectsUpdated { get; set; }
        public long BytesCopied { get; set; }
    }

    public class DeploymentObject : IDisposable
    {
        private readonly DeploymentProviderOptions source;
        private readonly WebDeployment.DeploymentObject content;

        private DeploymentObject(DeploymentProviderOptions source, DeploymentBaseOptions sourceOptions)
        {
            this.source = source;
            // a package (with its parameters.xml) or a folder; a command has no content
            if (source.Name != "MSDeploy.runCommand")
                content = WebDeployment.DeploymentManager.CreateObject(source.Name == "package" ? WebDeployment.DeploymentWellKnownProvider.Package : WebDeployment.DeploymentWellKnownProvider.DirPath, source.Path, ToWebDeploy(sourceOptions));
        }

        public WebDeployment.DeploymentSyncParameterCollection SyncParameters => content?.SyncParameters;

        public static DeploymentObject Create(DeploymentProviderOptions providerOptions, DeploymentBaseOptions baseOptions)
        {
            return new DeploymentObject(providerOptions, baseOptions);
        }

        public static DeploymentObject Create(string provider, string path, DeploymentBaseOptions baseOptions)
        {
            return new DeploymentObject(new DeploymentProviderOptions(provider, path), baseOptions);
        }

        public async Task<DeploymentChangeSummary> SyncTo(string provider, string path, DeploymentBaseOptions destinationOptions, DeploymentSyncOptions syncOptions, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var root = Environment.GetEnvironmentVariable("LANDEDEX_WEBDEPLOY_ROOT") ?? Path.Combine(Path.GetTempPath(), "landedex-webdeploy");
            var server = Directory.CreateDirectory(Path.Combine(root, Regex.Replace(destinationOptions.ComputerName ?? "localhost", @"[^\w.-]+", "_"))).FullName;
            if (content == null)
            {
                await RunCommand(server, destinationOptions, cancellationToken);
                return new DeploymentChangeSummary();
            }

            // a package goes to the site its parameters name
            if (SyncParameters.Contains("IIS Web Application Name"))
                path = SyncParameters["IIS Web Application Name"].Value;
            var rules = WebDeployment.DeploymentSyncOptions.GetAvailableRules();
            var options = new WebDeployment.DeploymentSyncOptions { UseChecksum = syncOptions.UseChecksum };
            if (syncOptions.DoNotDeleteRule) options.Rules.Add(rules["DoNotDeleteRule"]);
            if (syncOptions.AppOfflineRule) options.Rules.Add(rules["AppOffline"]);
            var summary = content.SyncTo(WebDeployment.DeploymentWellKnownProvider.DirPath, Path.Combine(server, path), ToWebDeploy(destinationOptions), options);
            return new DeploymentChangeSummary { ObjectsAdded = summary.ObjectsAdded, ObjectsDeleted = summary.ObjectsDeleted, ObjectsUpdated = summary.ObjectsUpdated, BytesCopied = summary.BytesCopied };
        }

        /// <summary>
        /// Runs the command in the server's folder, tracing its output; it fails on a non-zero exit code
        /// or, ended, when it is still running after waitAttempts x waitInterval ms (5 x 1000 by default).
        /// </summary>
        private async Task RunCommand(string server, DeploymentBaseOptions options, CancellationToken cancellationToken)
        {
            var wait = (source.ProviderSettings.TryGetValue("waitAttempts", out var attempts) ? Convert.ToInt32(attempts) : 5)
                * (source.ProviderSettings.TryGetValue("waitInterval", out var interval) ? Convert.ToInt32(interval) : 1000);
            var info = new ProcessStartInfo("/bin/sh") { WorkingDirectory = server, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(info))
            {
                DataReceivedEventHandler trace = (sender, e) => { if (e.Data != null) options.Trace?.Invoke(new DeploymentTraceEventArgs { EventLevel = TraceLevel.Info, Message = e.Data }); };
                process.OutputDataReceived += trace;
                process.ErrorDataReceived += trace;
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.StandardInput.Write(source.Path);
                process.StandardInput.Close();
                if (!await Task.Run(() => process.WaitForExit(wait), cancellationToken))
                {
                    process.Kill();
                    throw new Exception($"The command \"{source.Path}\" did not finish in {wait} ms and was ended.");
                }
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new Exception($"The command \"{source.Path}\" exited with code {process.ExitCode}.");
            }
        }

        private static WebDeployment.DeploymentBaseOptions ToWebDeploy(DeploymentBaseOptions options)
        {
            var converted = new WebDeployment.DeploymentBaseOptions { TraceLevel = options.TraceLevel };
            converted.SkipDirectives.AddRange(options.SkipDirectives.Select(s => new WebDeployment.DeploymentSkipDirective(s.Name, s.Directive, s.Enabled)));
            converted.Trace += (sender, e) => options.Trace?.Invoke(new DeploymentTraceEventArgs { EventLevel = e.EventLevel, Message = e.Message });
            return converted;
        }

        public void Dispose()
        {
            content?.Dispose();
        }
    }
}
