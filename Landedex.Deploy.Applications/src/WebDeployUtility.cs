/*
 * Wraps Microsoft Web Deploy syncs that back up, restore and update IIS sites and plain folders,
 * and writes progress to an IDeploymentConsole. Each public method builds fresh sync and base
 * options and hooks a trace handler that echoes Web Deploy messages to the console. It then
 * creates one source deployment object, calls SyncTo on it once, and hands the resulting change
 * summary to PrintDeploymentSummary. The two content-sync methods first turn their flags into Web
 * Deploy rules and skip directives. Zip inputs are unpacked into a temp folder from
 * DeploymentProviderBase, which serves as the sync source and is deleted afterwards. No state is
 * kept between calls.
 */
using Landedex.Deploy;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using Microsoft.Web.Deployment;

namespace Landedex.Deploy.Applications
{
    public class WebDeployUtility
    {
        /// <summary>
        /// Copies a site's IIS configuration (the appHostConfig provider for websiteName) into an
        /// archive directory at backupFolder; RestoreWebsite runs the same sync in the opposite
        /// direction.
        /// </summary>
        public static void BackupWebsite(IDeploymentConsole console, string websiteName, string backupFolder)
        {
            var syncOptions = new DeploymentSyncOptions();
            var destinationOptions = new DeploymentBaseOptions();
            var sourceOptions = new DeploymentBaseOptions();            

            sourceOptions.TraceLevel = TraceLevel.Info;
            // The handler sits on the options object that is passed to SyncTo, so each Info,
            // Warning or Error trace event raised during the sync is echoed as "Level: message".
            sourceOptions.Trace += (object sender, DeploymentTraceEventArgs e) =>
            {
                console.WriteLine(string.Format("{0}: {1}", e.EventLevel, e.Message));
            };

            console.WriteLine(string.Format("Backup web site {0} to {1}", websiteName, backupFolder));

            DeploymentChangeSummary summary;

            // The using block disposes the source object as soon as SyncTo returns; only the
            // summary outlives it and is printed afterwards.
            using (var sourceObject = DeploymentManager.CreateObject(DeploymentWellKnownProvider.AppHostConfig, websiteName, destinationOptions))
            {
                summary = sourceObject.SyncTo(DeploymentWellKnownProvider.ArchiveDir, backupFolder, sourceOptions, syncOptions);
            }

            PrintDeploymentSummary(console, summary);
        }

        /// <summary>
        /// Inverse of BackupWebsite: the archive directory at backupFolder is the source and the
        /// site's appHostConfig is the target, so a backup written earlier is applied back to
        /// websiteName.
        /// </summary>
        public static void RestoreWebsite(IDeploymentConsole console, string websiteName, string backupFolder)
        {
            var syncOptions = new DeploymentSyncOptions();
            var destinationOptions = new DeploymentBaseOptions();
            var sourceOptions = new DeploymentBaseOptions();

            sourceOptions.TraceLevel = TraceLevel.Info;
            sourceOptions.Trace += (object sender, DeploymentTraceEventArgs e) =>
            {
                console.WriteLine(string.Format("{0}: {1}", e.EventLevel, e.Message));
            };

            console.WriteLine(string.Format("Restoring web site {0} from {1}", websiteName, backupFolder));

            DeploymentChangeSummary summary;

            using (var sourceObject = DeploymentManager.CreateObject(DeploymentWellKnownProvider.ArchiveDir, backupFolder, destinationOptions))
            {
                summary = sourceObject.SyncTo(DeploymentWellKnownProvider.AppHostConfig, websiteName, sourceOptions, syncOptions);
            }

            PrintDeploymentSummary(console, summary);
        }

        /// <summary>
        /// Updates a site's or application's content from either a Web Deploy package or a zip
        /// archive. deleteFiles, appOffline and doNotUseChecksum become sync rules and the checksum
        /// switch, and skipDirs and skipFiles are lists separated by ';' or ','.
        /// environmentVariables is used only on the package path, where it sets the matching
        /// package parameters.
        /// </summary>
        public static void SyncWebsiteContent(
            IDeploymentConsole console, 
            string websiteName, 
            string applicationName, 
            string packageFileName, 
            bool webDeployPackage, 
            bool deleteFiles,
            bool appOffline,
            string skipDirs,
            string skipFiles,
            bool doNotUseChecksum, 
            IDictionary<string, string> environmentVariables)
        {
            var syncOptions = new DeploymentSyncOptions();
            var destinationOptions = new DeploymentBaseOptions();
            var sourceOptions = new DeploymentBaseOptions();

            sourceOptions.TraceLevel = TraceLevel.Info;
            sourceOptions.Trace += (object sender, DeploymentTraceEventArgs e) =>
                {
                    console.WriteLine(string.Format("{0}: {1}", e.EventLevel, e.Message));
                };

            DeploymentChangeSummary summary;

            // Without deleteFiles, DoNotDeleteRule keeps any destination files that the source
            // lacks. A rule is added only if Web Deploy lists it among its available rules; an
            // unknown name is skipped without error.
            if (!deleteFiles)
            {
                DeploymentRule doNotDeleteRule;

                if (DeploymentSyncOptions.GetAvailableRules().TryGetValue("DoNotDeleteRule", out doNotDeleteRule))
                    syncOptions.Rules.Add(doNotDeleteRule);
            }

            if (appOffline)
            {
                DeploymentRule appOfflineRule;

                // AppOffline is looked up the same way and, when present, takes the application
                // offline while the sync runs.
                if (DeploymentSyncOptions.GetAvailableRules().TryGetValue("AppOffline", out appOfflineRule))
                    syncOptions.Rules.Add(appOfflineRule);
            }

            // The flag is inverted here, so checksum comparison stays on unless the caller opts
            // out.
            syncOptions.UseChecksum = !doNotUseChecksum;

            if (!string.IsNullOrEmpty(skipDirs))
            {
                // Example: "logs; App_Data,temp" splits to "logs", " App_Data" and "temp", and
                // trimming leaves "logs", "App_Data" and "temp".
                var skipDirsArray = skipDirs.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim());

                foreach (var skipDir in skipDirsArray)
                {
                    // The same directive goes on both sides, so a matching directory is neither
                    // read from the source nor changed or deleted at the destination.
                    sourceOptions.SkipDirectives.Add(new DeploymentSkipDirective(string.Format("Skip directory {0}", skipDir), string.Format("objectName=dirPath,absolutePath={0}", skipDir), true));
                    destinationOptions.SkipDirectives.Add(new DeploymentSkipDirective(string.Format("Skip directory {0}", skipDir), string.Format("objectName=dirPath,absolutePath={0}", skipDir), true));
                }
            }

            if (!string.IsNullOrEmpty(skipFiles))
            {
                var skipFilesArray = skipFiles.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim());

                foreach (var skipFile in skipFilesArray)
                {
                    // Files use the filePath object with the same two-sided skip, and each entry
                    // is put into absolutePath exactly as given after trimming.
                    sourceOptions.SkipDirectives.Add(new DeploymentSkipDirective(string.Format("Skip file(s) {0}", skipFile), string.Format("objectName=filePath,absolutePath={0}", skipFile), true));
                    destinationOptions.SkipDirectives.Add(new DeploymentSkipDirective(string.Format("Skip file(s) {0}", skipFile), string.Format("objectName=filePath,absolutePath={0}", skipFile), true));
                }
            }

            summary = null;

            // Example: websiteName "Default Web Site" with applicationName "api" gives "Default
            // Web Site/api"; an empty or null applicationName targets the site itself.
            var destinationWebsite = string.IsNullOrEmpty(applicationName) ? websiteName : websiteName + "/" + applicationName;

            if (webDeployPackage)
            {
                console.WriteLine(string.Format("Updating web site {0} contents from WebDeploy package {1}", destinationWebsite, packageFileName), ConsoleColor.Cyan);

                using (var sourceObject = DeploymentManager.CreateObject(DeploymentWellKnownProvider.Package, packageFileName, destinationOptions))
                {
                    // if IIS web site name provided, replace web site name stored in manifest file from package
                    if (sourceObject.SyncParameters.Contains("IIS Web Application Name"))
                        sourceObject.SyncParameters["IIS Web Application Name"].Value = destinationWebsite;

                    // This runs after the name override, so an entry keyed "IIS Web Application
                    // Name" replaces destinationWebsite. A key must equal a parameter name under
                    // the dictionary's own comparer, and parameters that have no key keep their
                    // package values.
                    if (environmentVariables != null)
                    {
                        foreach (var parameter in sourceObject.SyncParameters)
                        {
                            if (environmentVariables.ContainsKey(parameter.Name))
                                parameter.Value = environmentVariables[parameter.Name];
                        }
                    }

                    // Auto lets Web Deploy choose destination providers that match the package,
                    // rooted at destinationWebsite.
                    summary = sourceObject.SyncTo(DeploymentWellKnownProvider.Auto, destinationWebsite, sourceOptions, syncOptions);
                }
            }
            else
            {
                // extract zip file to temporary location 
                var tempPath = Landedex.Deploy.DeploymentProviderBase.CreateTempPath();

                ZipFile.ExtractToDirectory(packageFileName, tempPath);

                console.WriteLine(string.Format("Updating web site '{0}' contents from Zip archive {1}", destinationWebsite, packageFileName), ConsoleColor.Cyan);

                // The extracted folder becomes a contentPath source synced onto the site or
                // application path, so the zip supplies files only and no IIS configuration.
                using (var sourceObject = DeploymentManager.CreateObject(DeploymentWellKnownProvider.ContentPath, tempPath, destinationOptions))
                {
                    summary = sourceObject.SyncTo(DeploymentWellKnownProvider.ContentPath, destinationWebsite, sourceOptions, syncOptions);
                }

                // The temp folder is removed only after the sync has finished reading from it.
                Landedex.Deploy.DeploymentProviderBase.DeleteTempPath(tempPath);
            }

            PrintDeploymentSummary(console, summary);
        }

        /// <summary>
        /// Folder version of the zip path in SyncWebsiteContent: the archive is unpacked to a temp
        /// folder and synced onto destinationPath with dirPath providers, so the target is a plain
        /// directory rather than an IIS site. There is no AppOffline option, and checksums are
        /// always used.
        /// </summary>
        public static void SyncFolderContent(
            IDeploymentConsole console,
            string packageFileName,
            string destinationPath,
            bool deleteFiles,
            string skipDirs,
            string skipFiles)
        {
            var syncOptions = new DeploymentSyncOptions();
            var destinationOptions = new DeploymentBaseOptions();
            var sourceOptions = new DeploymentBaseOptions();

            sourceOptions.TraceLevel = TraceLevel.Info;
            sourceOptions.Trace += (object sender, DeploymentTraceEventArgs e) =>
            {
                console.WriteLine(string.Format("{0}: {1}", e.EventLevel, e.Message));
            };

            if (!deleteFiles)
            {
                DeploymentRule doNotDeleteRule;

                if (DeploymentSyncOptions.GetAvailableRules().TryGetValue("DoNotDeleteRule", out doNotDeleteRule))
                    syncOptions.Rules.Add(doNotDeleteRule);
            }

            syncOptions.UseChecksum = true;

            if (!string.IsNullOrEmpty(skipDirs))
            {
                var skipDirsArray = skipDirs.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim());

                foreach (var skipDir in skipDirsArray)
                {
                    sourceOptions.SkipDirectives.Add(new DeploymentSkipDirective(string.Format("Skip directory {0}", skipDir), string.Format("objectName=dirPath,absolutePath={0}", skipDir), true));
                    destinationOptions.SkipDirectives.Add(new DeploymentSkipDirective(string.Format("Skip directory {0}", skipDir), string.Format("objectName=dirPath,absolutePath={0}", skipDir), true));
                }
            }

            if (!string.IsNullOrEmpty(skipFiles))
            {
                var skipFilesArray = skipFiles.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim());

                foreach (var skipFile in skipFilesArray)
                {
                    sourceOptions.SkipDirectives.Add(new DeploymentSkipDirective(string.Format("Skip file(s) {0}", skipFile), string.Format("objectName=filePath,absolutePath={0}", skipFile), true));
                    destinationOptions.SkipDirectives.Add(new DeploymentSkipDirective(string.Format("Skip file(s) {0}", skipFile), string.Format("objectName=filePath,absolutePath={0}", skipFile), true));
                }
            }

            // extract zip file to temporary location 
            var tempPath = Landedex.Deploy.DeploymentProviderBase.CreateTempPath();

            ZipFile.ExtractToDirectory(packageFileName, tempPath);

            console.WriteLine(string.Format("Updating application folder {0} contents from Zip package {1}", destinationPath, packageFileName), ConsoleColor.Cyan);

            DeploymentChangeSummary summary = null;

            // Using dirPath on both ends treats tempPath and destinationPath as ordinary
            // file-system folders.
            using (var sourceObject = DeploymentManager.CreateObject(DeploymentWellKnownProvider.DirPath, tempPath, destinationOptions))
            {
                summary = sourceObject.SyncTo(DeploymentWellKnownProvider.DirPath, destinationPath, sourceOptions, syncOptions);
            }

            Landedex.Deploy.DeploymentProviderBase.DeleteTempPath(tempPath);

            PrintDeploymentSummary(console, summary);
        }

        /// <summary>
        /// Prints one green line of totals, or nothing when the summary is null. The {4:n0} format
        /// groups digits by the current culture, so 1234567 bytes print as 1,234,567 under en-US.
        /// </summary>
        private static void PrintDeploymentSummary(IDeploymentConsole console, DeploymentChangeSummary deploymentSummary)
        {
            if (deploymentSummary != null)
            {
                console.WriteLine(string.Format(
                    "Total changes: {0} ({1} added, {2} deleted, {3} updated, {4:n0} bytes copied)",
                    deploymentSummary.TotalChanges,
                    deploymentSummary.ObjectsAdded,
                    deploymentSummary.ObjectsDeleted,
                    deploymentSummary.ObjectsUpdated,
                    deploymentSummary.BytesCopied),
                    ConsoleColor.Green);
            }
        }
    }
}
