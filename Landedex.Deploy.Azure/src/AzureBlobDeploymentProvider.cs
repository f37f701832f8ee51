/*
 * Copies build artifacts into an Azure Blob Storage container, either as one blob per artifact or,
 * for Zip artifacts with unzip enabled, as one blob per file in the archive. Deploy stores the
 * console, context and settings in fields, reads the account, target folder and flags, then passes
 * each filtered artifact to UploadArtifact or UnpackArtifact in turn. Both paths check the
 * container name, create the container through the lazily built BlobClient if it does not exist,
 * upload streams as block blobs and can set a content type afterwards. UnpackArtifact works in
 * temporary directories that its finally block removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Auth;
using MimeMapping;

namespace Landedex.Deploy.Azure
{
    public class AzureBlobDeploymentProvider : DeploymentProviderBase, IDeploymentProvider
    {
        /// <summary>
        /// Set by Deploy and read by the other methods and by BlobClient, so Deploy must run first.
        /// </summary>
        private IDeploymentConsole console;
        private IDeploymentContext context;
        IDictionary<string, string> providerSettings;

        public async Task Deploy(IDeploymentConsole console, IDeploymentContext context, IDictionary<string, string> providerSettings, CancellationToken cancellationToken)
        {
            this.console = console;
            this.context = context;
            this.providerSettings = providerSettings;

            var accountName = GetMandatorySetting(providerSettings, "storage_account_name");
            // A missing folder becomes empty, so blob paths start at the container root.
            var remoteFolder = SanitizePath(GetOptionalSetting(providerSettings, "folder") ?? "");
            // Only the text "true", in any letter case, turns the flag on; "1" or "yes" leave it
            // false.
            var unzip = providerSettings.ContainsKey("unzip") ? "true".Equals(providerSettings["unzip"], StringComparison.OrdinalIgnoreCase) : false;
            var setContentType = providerSettings.ContainsKey("set_content_type") ? "true".Equals(providerSettings["set_content_type"], StringComparison.OrdinalIgnoreCase) : false;

            var artifactFilter = providerSettings.ContainsKey("artifact") ? providerSettings["artifact"] : null;
            var artifacts = FilterArtifacts(context.Artifacts, artifactFilter).ToList();
            // Separates a filter that matched nothing from a build that has no artifacts at all;
            // in both cases the code only prints a warning.
            if (artifacts.Count == 0 && context.Artifacts.Count > 0)
            {
                console.WriteLine("No artifacts were uploaded. Make sure you have specified correct artifacts filter.", ConsoleColor.Black, ConsoleColor.Yellow);
            }
            else if (artifacts.Count == 0)
            {
                console.WriteLine("No artifacts were uploaded.", ConsoleColor.Black, ConsoleColor.Yellow);
            }

            foreach (var artifact in artifacts)
            {
                // unzip only affects Zip-type artifacts; artifacts of other types are uploaded
                // whole even when it is on.
                if (unzip && artifact.Type == ArtifactType.Zip)
                {
                    await UnpackArtifact(artifact, accountName, remoteFolder, setContentType, cancellationToken);
                }
                else
                {
                    await UploadArtifact(artifact, accountName, remoteFolder, setContentType, cancellationToken);
                }
            }
        }

        private async Task UploadArtifact(DeployableArtifact artifact, string accountName, string remoteFolder, bool setContentType, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var containerName = GetContainerName();
            // Joins the folder and file name with "/" and passes the result through SanitizePath;
            // folder "site" with "app.zip" starts out as "site/app.zip".
            var blobPath = SanitizePath(remoteFolder + "/" + artifact.FileName);

            var container = BlobClient.GetContainerReference(containerName);
            // Creates the container on first use and reuses it after that.
            await container.CreateIfNotExistsAsync();

            console.Write($"Uploading artifact \"{artifact.FileName}\" to Azure Blob storage \"{accountName}\" at \"{SanitizePath(containerName + "/" + blobPath)}\"...");

            var blob = container.GetBlockBlobReference(blobPath);

            using (var sourceStream = await GetArtifactSourceStream(artifact))
            {
                // The blob is committed only once the whole stream has been uploaded. Content type
                // is set only afterwards, in a separate properties call.
                await blob.UploadFromStreamAsync(sourceStream, null, null, null, cancellationToken);
            }

            if (setContentType)
            {
                // The content type is taken from the extension of the artifact's file name.
                blob.Properties.ContentType = GetFileContentType(artifact.FileName);
                await blob.SetPropertiesAsync();
            }

            console.WriteLine("OK", ConsoleColor.Green);
        }

        private async Task UnpackArtifact(DeployableArtifact artifact, string accountName, string remoteFolder, bool setContentType, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var containerName = GetContainerName();
            console.WriteLine($"Unzipping artifact \"{artifact.FileName}\" to Azure Blob storage \"{accountName}\" at \"{SanitizePath(containerName + "/" + remoteFolder)}\"");

            // Declared outside the try so that finally can remove whatever was created before a
            // failure; each stays null if its step was never reached.
            string tempArtifactPath = null;
            string unzipPath = null;
            try
            {
                // Download and unzip artifact
                var downloadResults = await DownloadArtifactToTempFile(console, context, artifact);
                // The temp directory is kept for cleanup, and LocalPath is the file that gets
                // extracted.
                tempArtifactPath = downloadResults.TempDirectory;

                unzipPath = CreateTempPath();

                // The whole archive is extracted to disk before any upload starts.
                System.IO.Compression.ZipFile.ExtractToDirectory(downloadResults.LocalPath, unzipPath);

                // Upload each unzipped file
                var totalFiles = 0;
                foreach (var filePath in Directory.GetFiles(unzipPath, "*.*", SearchOption.AllDirectories))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Cuts off the unzip root, so <tmp>/css/site.css becomes /css/site.css before
                    // sanitizing and before the remote folder is put in front.
                    var relativeFilePath = SanitizePath(filePath.Substring(unzipPath.Length));
                    var blobPath = SanitizePath(remoteFolder + "/" + relativeFilePath);

                    // The container lookup and the existence call are repeated for every extracted
                    // file.
                    var container = BlobClient.GetContainerReference(containerName);
                    await container.CreateIfNotExistsAsync();

                    console.Write($"Uploading \"{relativeFilePath}\" to \"{SanitizePath(containerName + "/" + blobPath)}\"...");

                    var blob = container.GetBlockBlobReference(blobPath);

                    using (var sourceStream = File.OpenRead(filePath))
                    {
                        await blob.UploadFromStreamAsync(sourceStream, null, null, null, cancellationToken);
                    }

                    if (setContentType)
                    {
                        // Uses the extracted file's own path, so each file gets the type of its
                        // own extension.
                        blob.Properties.ContentType = GetFileContentType(filePath);
                        await blob.SetPropertiesAsync();
                    }

                    console.WriteLine("OK", ConsoleColor.Green);

                    // Counts only files that finished uploading; an exception leaves the loop, and
                    // the total is never printed.
                    totalFiles++;
                }

                console.WriteLine($"Total files uploaded: {totalFiles}");
            }
            finally
            {
                // Runs on success, failure or cancellation.
                DeleteTempPath(tempArtifactPath);
                DeleteTempPath(unzipPath);
            }
        }

        /// <summary>
        /// Cache behind BlobClient; it stays null until the first access.
        /// </summary>
        CloudBlobClient _blobClient;
        /// <summary>
        /// Built lazily on first access from the account name and key, with the HTTPS endpoint (or
        /// LANDEDEX_AZURE_BLOB_ENDPOINT, "{0}" standing for the account name), then
        /// reused for the rest of the provider's lifetime.
        /// </summary>
        public CloudBlobClient BlobClient
        {
            get
            {
                if (_blobClient == null)
                {
                    var accountName = GetMandatorySetting(providerSettings, "storage_account_name");
                    var storageAccessKey = GetMandatorySetting(providerSettings, "storage_access_key");
                    var storageAccount = new Microsoft.WindowsAzure.Storage.CloudStorageAccount(new StorageCredentials(accountName, storageAccessKey), new Uri(string.Format(EnvironmentUtility.GetTweakEnvironmentVariable("LANDEDEX_AZURE_BLOB_ENDPOINT", "https://{0}.blob.core.windows.net"), accountName)), null, null, null);
                    _blobClient = storageAccount.CreateCloudBlobClient();
                }
                return _blobClient;
            }
        }

        private string GetContainerName()
        {
            var containerName = GetMandatorySetting(providerSettings, "container");
            // Only the length is checked here: "ab" (2 characters) or a 64-character name throws.
            if (containerName.Length < 3 || containerName.Length > 63) throw new ArgumentOutOfRangeException("container", "Container name must be between 3 and 63 symbols length.");
            return containerName;
        }

        private string GetFileContentType(string fileName)
        {
            var fileExt = Path.GetExtension(fileName);
            // ExtraMimeMaps takes priority over the library; the key is the extension with its
            // dot, such as ".css", or empty when there is none.
            if (ExtraMimeMaps.ContainsKey(fileExt))
            {
                return ExtraMimeMaps[fileExt];
            }

            // Falls back to the MimeMapping lookup by file name.
            return MimeUtility.GetMimeMapping(fileName);
        }
    }
}
