/*
 * Deploys build artifacts to a remote IIS website through a WebDeploy client, driven by a
 * dictionary of string settings. Deploy stores the console, context and settings in fields, picks
 * one or more artifacts, and calls DeployArtifact for each in turn, so those fields must be set
 * before DeployArtifact runs. DeployArtifact reads all options, downloads the artifact to a
 * temporary directory and builds shared source and destination options. It then runs an optional
 * pre-sync command, the content sync and an optional post-sync command, in that order, against the
 * same destination. Temporary directories are removed in finally blocks whether or not the sync
 * succeeds.
 */
using Landedex.Deploy.WebDeploy.Client;
using Landedex.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.Deploy.WebDeploy
{
    public class WebDeployDeploymentProvider : DeploymentProviderBase, IDeploymentProvider
    {
        /// <summary>
        /// These three fields are set on every Deploy call and read by DeployArtifact instead of
        /// being passed as parameters, so they always hold the values from the most recent Deploy
        /// call.
        /// </summary>
        private IDeploymentConsole console = null;
        IDeploymentContext context = null;
        private IDictionary<string, string> providerSettings = null;

        /// <summary>
        /// With an "artifact" setting, every artifact that FilterArtifacts returns is deployed in
        /// sequence, each one awaited before the next. Without that setting, exactly one artifact
        /// is chosen by type.
        /// </summary>
        public async Task Deploy(IDeploymentConsole console, IDeploymentContext context, IDictionary<string, string> providerSettings, CancellationToken cancellationToken)
        {
            this.console = console;
            this.context = context;
            this.providerSettings = providerSettings;

            // A missing key and a key whose value is null both lead to the type-based selection in
            // the else branch.
            string artifactsFilter = providerSettings.ContainsKey("artifact") ? providerSettings["artifact"] : null;
            if (artifactsFilter != null)
            {
                int uploadedArtifacts = 0;

                var artifacts = FilterArtifacts(context.Artifacts, artifactsFilter);

                foreach (var artifact in artifacts)
                {
                    await DeployArtifact(artifact, cancellationToken);
                    ++uploadedArtifacts;
                }

                // Zero uploads is only reported, never thrown. The first message appears when the
                // context had artifacts that the filter excluded; the second appears when the
                // context had none at all.
                if (uploadedArtifacts == 0 && context.Artifacts.Count > 0)
                {
                    console.WriteLine($"No artifacts were uploaded. Make sure you have specified correct artifacts filter.", ConsoleColor.Black, ConsoleColor.Yellow);
                }
                else if (uploadedArtifacts == 0)
                {
                    console.WriteLine($"No artifacts were uploaded.", ConsoleColor.Black, ConsoleColor.Yellow);
                }
            }
            else
            {
                // A WebDeploy package is preferred over a web application, and when several
                // artifacts of one type exist, the first in context.Artifacts wins. Having neither
                // throws before any setting is read or any file is downloaded.
                var artifact = context.Artifacts.FirstOrDefault(a => a.Type == ArtifactType.WebDeployPackage);
                if (artifact == null)
                {
                    artifact = context.Artifacts.FirstOrDefault(a => a.Type == ArtifactType.WebApplication);
                    if (artifact == null)
                    {
                        throw new InvalidOperationException("Neither 'WebDeploy package', nor 'Web application', nor 'Zip archive' artifact was found that can be deployed using WebDeploy provider.");
                    }
                }
                await DeployArtifact(artifact, cancellationToken);
            }
        }

        private async Task DeployArtifact(DeployableArtifact artifact, CancellationToken cancellationToken)
        {
            string server = GetMandatorySetting(providerSettings, "server");
            string website = GetMandatorySetting(providerSettings, "website");
            string username = GetMandatorySetting(providerSettings, "username");
            string password = GetMandatorySetting(providerSettings, "password");
     
            // These flags are true only for the exact text "true" in any letter case; "yes", "1"
            // or a missing key all give false.
            bool ntlm = providerSettings.ContainsKey("ntlm") ? "true".Equals(providerSettings["ntlm"], StringComparison.OrdinalIgnoreCase) : false;

            bool removeFiles = providerSettings.ContainsKey("remove_files") ? "true".Equals(providerSettings["remove_files"], StringComparison.OrdinalIgnoreCase) : false;
            bool appOffline = providerSettings.ContainsKey("app_offline") ? "true".Equals(providerSettings["app_offline"], StringComparison.OrdinalIgnoreCase) : false;
            bool aspnetCore = false;
            // aspnet_core takes precedence, and aspnet5 is consulted only when aspnet_core is
            // absent, so aspnet_core=false together with aspnet5=true stays false.
            if (providerSettings.ContainsKey("aspnet_core"))
            {
                aspnetCore = "true".Equals(providerSettings["aspnet_core"], StringComparison.OrdinalIgnoreCase);
            }
            else if (providerSettings.ContainsKey("aspnet5"))
            {
                aspnetCore = "true".Equals(providerSettings["aspnet5"], StringComparison.OrdinalIgnoreCase);
            }
            bool aspnetCoreForceRestart = providerSettings.ContainsKey("aspnet_core_force_restart") ? "true".Equals(providerSettings["aspnet_core_force_restart"], StringComparison.OrdinalIgnoreCase) : false;
            bool useChecksum = true;
            string preSyncCommand = GetOptionalSetting(providerSettings, "pre_sync");
            string postSyncCommand = GetOptionalSetting(providerSettings, "post_sync");
            // TryParse writes 0 on unparsable input, so a value like "abc" behaves the same as an
            // absent key. Negative numbers parse and are kept.
            int syncWaitAttempts = 0;
            if (providerSettings.ContainsKey("sync_wait_attempts"))
            {
                int.TryParse(providerSettings["sync_wait_attempts"], out syncWaitAttempts);
            }

            int syncWaitInterval = 0;
            if (providerSettings.ContainsKey("sync_wait_interval"))
            {
                int.TryParse(providerSettings["sync_wait_interval"], out syncWaitInterval);
            }

            int syncRetryAttempts = 0;
            if (providerSettings.ContainsKey("sync_retry_attempts"))
            {
                int.TryParse(providerSettings["sync_retry_attempts"], out syncRetryAttempts);
            }

            int syncRetryInterval = 0;
            if (providerSettings.ContainsKey("sync_retry_interval"))
            {
                int.TryParse(providerSettings["sync_retry_interval"], out syncRetryInterval);
            }

            // Checksum comparison stays on unless do_not_use_checksum is "true" in any letter
            // case.
            if (providerSettings.ContainsKey("do_not_use_checksum") && "true".Equals(providerSettings["do_not_use_checksum"], StringComparison.OrdinalIgnoreCase))
            {
                useChecksum = false;
            }

            // Missing skip settings stay null and add no skip directives.
            string skipDirs = providerSettings.ContainsKey("skip_dirs") ? providerSettings["skip_dirs"] : null;
            string skipFiles = providerSettings.ContainsKey("skip_files") ? providerSettings["skip_files"] : null;

            string computerName = server;

            // The download yields both the local file path and its temp directory. The directory
            // is captured before the try so that the finally below can delete it.
            var packageFile = await DownloadArtifactToTempFile(console, context, artifact);
            string tempPath = packageFile.TempDirectory;

            // The artifact's display name falls back to its file name when the name is null or
            // empty.
            console.WriteLine($"Synchronizing contents of \"{(!string.IsNullOrEmpty(artifact.Name) ? artifact.Name : artifact.FileName)}\" artifact to website {website} on server {server} using WebDeploy");

            try
            {
                var syncOptions = new DeploymentSyncOptions();
                var sourceBaseOptions = new DeploymentBaseOptions();
                var destinationBaseOptions = new DeploymentBaseOptions();

                // Retry settings are copied to both sides only when positive, so 0 or a negative
                // value leaves the client's defaults untouched.
                if (syncRetryAttempts > 0)
                {
                    sourceBaseOptions.RetryAttempts = syncRetryAttempts;
                    destinationBaseOptions.RetryAttempts = syncRetryAttempts;
                }

                if (syncRetryInterval > 0)
                {
                    sourceBaseOptions.RetryInterval = syncRetryInterval;
                    destinationBaseOptions.RetryInterval = syncRetryInterval;
                }

                // Unless remove_files is "true", the do-not-delete rule is set on syncOptions.
                // That object is shared by every sync below, including the pre-sync and post-sync
                // commands.
                if (!removeFiles)
                {
                    syncOptions.DoNotDeleteRule = true;
                }

                if (appOffline)
                {
                    syncOptions.AppOfflineRule = true;
                }

                syncOptions.UseChecksum = useChecksum;

                // skip norm element based on the path specified (ex: skip only c:\wwwroot\foo, but not in c:\wwwroot\bar)
                if (!string.IsNullOrEmpty(skipDirs))
                {
                    // Example: "logs; temp,,cache" is split on ';' and ',', the empty piece
                    // between the commas is dropped, and each piece is trimmed. This gives
                    // directives for logs, temp and cache, each added to both source and
                    // destination so the path is skipped on both sides.
                    foreach (var skipDir in skipDirs.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()))
                    {
                        sourceBaseOptions.SkipDirectives.Add(
                            new DeploymentSkipDirective($"Skip directory {skipDir}",
                                 $"objectName=dirPath,absolutePath={skipDir}",
                                 true));
                        destinationBaseOptions.SkipDirectives.Add(
                            new DeploymentSkipDirective($"Skip directory {skipDir}",
                                 $"objectName=dirPath,absolutePath={skipDir}",
                                 true));
                    }
                }

                if (!string.IsNullOrEmpty(skipFiles))
                {
                    // File entries use the same splitting and the same two-sided registration as
                    // directories, but the directives match file paths instead of directory paths.
                    foreach (var skipFile in skipFiles.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()))
                    {
                        sourceBaseOptions.SkipDirectives.Add(
                            new DeploymentSkipDirective($"Skip file(s) {skipFile}",
                                 $"objectName=filePath,absolutePath={skipFile}",
                                 true));
                        destinationBaseOptions.SkipDirectives.Add(
                            new DeploymentSkipDirective($"Skip file(s) {skipFile}",
                                 $"objectName=filePath,absolutePath={skipFile}",
                                 true));
                    }
                }

                // Source trace lines carry a "(source)" tag so that output from the two sides can
                // be told apart on the console.
                sourceBaseOptions.TraceLevel = TraceLevel.Info;
                sourceBaseOptions.Trace = (args) =>
                {
                    console.WriteLine($"{args.EventLevel} (source): {args.Message}");
                };

                destinationBaseOptions.TraceLevel = TraceLevel.Info;
                destinationBaseOptions.Trace = (args) =>
                {
                    console.WriteLine($"{args.EventLevel}: {args.Message}");
                };

                // Only the destination gets the server and credentials. NTLM is used when the ntlm
                // flag is set, otherwise Basic.
                destinationBaseOptions.ComputerName = computerName;
                destinationBaseOptions.UserName = username;
                destinationBaseOptions.Password = password;
                destinationBaseOptions.AuthenticationType = ntlm ? "NTLM" : "Basic";

                // The command goes through the runCommand provider, synced to an "auto"
                // destination with an empty path. Wait settings are passed only when non-zero, so
                // a negative parsed value is still sent.
                if (!string.IsNullOrEmpty(preSyncCommand))
                {
                    console.WriteLine("Run before deployment command", ConsoleColor.Cyan);
                    var preSyncOptions = new DeploymentProviderOptions("MSDeploy.runCommand", preSyncCommand);
                    if (syncWaitAttempts != 0)
                    {
                        preSyncOptions.ProviderSettings["waitAttempts"] = syncWaitAttempts;
                    }
                    if (syncWaitInterval != 0)
                    {
                        preSyncOptions.ProviderSettings["waitInterval"] = syncWaitInterval;
                    }
                    // The object is disposed after the command's sync completes, and the change
                    // summary it returns is discarded.
                    using (var syncObject = DeploymentObject.Create(preSyncOptions, sourceBaseOptions))
                    {
                        await syncObject.SyncTo("auto", "", destinationBaseOptions, syncOptions, cancellationToken);
                    }
                }

                console.WriteLine("Synchronizing website content", ConsoleColor.Cyan);

                DeploymentChangeSummary result = null;
                // result stays null for any other artifact type, which can reach this point only
                // through the artifact filter. In that case the change summary below is skipped.
                if (artifact.Type == ArtifactType.WebDeployPackage)
                {
                    using (var syncObject = DeploymentObject.Create("package", packageFile.LocalPath, sourceBaseOptions))
                    {
                        // The application name parameter is set to the website first, so the loop
                        // below can still override it: an environment variable named "IIS Web
                        // Application Name" wins.
                        if (syncObject.SyncParameters.Contains("IIS Web Application Name"))
                        {
                            syncObject.SyncParameters["IIS Web Application Name"].Value = website;
                        }

                        // Every package parameter whose name matches a key in the environment
                        // variables takes that variable's value. Parameters with no matching key
                        // keep their existing value.
                        foreach (var syncParam in syncObject.SyncParameters)
                        {
                            if (context.EnvironmentVariables.ContainsKey(syncParam.Name))
                            {
                                syncParam.Value = context.EnvironmentVariables[syncParam.Name];
                            }
                        }

                        // The sync targets an "auto" destination with the website as its path, and
                        // the summary it returns is printed after the branches.
                        result = await syncObject.SyncTo("auto", website, destinationBaseOptions, syncOptions, cancellationToken);
                    }
                }
                else if (artifact.Type == ArtifactType.WebApplication)
                {
                    // A second temp directory holds the unzipped content. It is separate from the
                    // download directory and is removed in its own finally block.
                    string contentTempPath = CreateTempPath();
                    try
                    {
                        ZipUtility.UnzipDirectory(packageFile.LocalPath, contentTempPath);
                        if (aspnetCore)
                        {
                            string publishFolder = Path.Combine(contentTempPath, "wwwroot");
                            string appFolder = Path.Combine(contentTempPath, "approot");
                            // A layout with both wwwroot and approot publishes only wwwroot, with
                            // ContentLibExtension enabled. Any other layout publishes the whole
                            // unzipped folder.
                            if (Directory.Exists(publishFolder) && Directory.Exists(appFolder))
                            {
                                destinationBaseOptions.ContentLibExtension = true;
                            }
                            else
                            {
                                publishFolder = contentTempPath;
                            }

                            // Appending a comment with the current UTC time makes web.config
                            // differ from the deployed copy on every run, so it is seen as
                            // changed. A minimal configuration document is used when the package
                            // has no web.config.
                            if (aspnetCoreForceRestart)
                            {
                                string webConfigPath = Path.Combine(publishFolder, "web.config");
                                string text = "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration></configuration>";
                                if (File.Exists(webConfigPath))
                                {
                                    text = File.ReadAllText(webConfigPath);
                                }

                                text += $"<!-- Deployed by LandeDex on {DateTime.UtcNow.ToString()} -->";

                                File.WriteAllText(webConfigPath, text);
                            }

                            using (DeploymentObject syncObject = DeploymentObject.Create("iisApp", publishFolder, sourceBaseOptions))
                            {
                                result = await syncObject.SyncTo("iisApp", website, destinationBaseOptions, syncOptions, cancellationToken);
                            }
                        }
                        else
                        {
                            // Without the ASP.NET Core flag, the whole unzipped folder is synced
                            // as plain content to the website path.
                            using (var syncObject = DeploymentObject.Create("MSDeploy.contentPath", contentTempPath, sourceBaseOptions))
                            {
                                result = await syncObject.SyncTo("contentPath", website, destinationBaseOptions, syncOptions, cancellationToken);
                            }
                        }
                    }
                    finally
                    {
                        // Cleanup errors are only traced, so a failed delete neither replaces an
                        // exception thrown by the sync nor fails a deployment that succeeded.
                        try
                        {
                            FileSystemUtility.LongPathDeleteDirectory(contentTempPath);
                        }
                        catch (Exception ex)
                        {
                            Trace.TraceError("Error deleting temp file {0}: {1}", new object[] { contentTempPath, ex.Message });
                        }
                    }
                }

                // result is null when no content sync ran for this artifact type, so no summary
                // line is written.
                if (result != null)
                {
                    console.WriteLine($"Total changes: {result.TotalChanges} ({result.ObjectsAdded} added, {result.ObjectsDeleted} deleted, {result.ObjectsUpdated} updated, {result.BytesCopied:n0} bytes copied)", ConsoleColor.Gray);
                }

                // Runs after the content sync and its summary, with the same wait settings and
                // shared options as the pre-sync command. An exception thrown by the content sync
                // skips it.
                if (!string.IsNullOrEmpty(postSyncCommand))
                {
                    console.WriteLine("Run after deployment command", ConsoleColor.Cyan);
                    var preSyncOptions = new DeploymentProviderOptions("MSDeploy.runCommand", postSyncCommand);
                    if (syncWaitAttempts != 0)
                    {
                        preSyncOptions.ProviderSettings["waitAttempts"] = syncWaitAttempts;
                    }
                    if (syncWaitInterval != 0)
                    {
                        preSyncOptions.ProviderSettings["waitInterval"] = syncWaitInterval;
                    }
                    using (var syncObject = DeploymentObject.Create(preSyncOptions, sourceBaseOptions))
                    {
                        await syncObject.SyncTo("auto", "", destinationBaseOptions, syncOptions, cancellationToken);
                    }
                }

                console.WriteLine("Deployment completed", ConsoleColor.Green);
            }
            finally
            {
                // Runs even when a step above throws, removing the downloaded artifact's temp
                // directory.
                DeleteTempPath(tempPath);
            }
        }
    }
}
