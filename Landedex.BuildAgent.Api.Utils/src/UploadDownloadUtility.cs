/*
 * Moves build artifacts and remote files for the agent's cmdlets, blocking the caller until each
 * transfer ends. UploadArtifact first registers the artifact through
 * RestBuildServices.AddArtifact, whose StorageType picks the route. Google, Azure or AmazonS3 gets
 * a direct upload and then UpdateArtifact with the file size, while any other type gets one upload
 * to the returned URL. DownloadFile fetches a URL into a local file, and both methods report
 * progress through an optional write callback and wrap failures in a new Exception.
 */
using Landedex.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Landedex.BuildAgent.Api.Utils
{
    public class UploadDownloadUtility
    {
        public static void UploadArtifact(string path, string fileName, string name, ArtifactType? type, UploadVerbosity verbosity, Action<string> write = null)
        {
            // A null or empty fileName becomes the name part of path, e.g. C:\out\app.zip gives
            // app.zip.
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = Path.GetFileName(path);
            }

            var uploadDetails = RestBuildServices.AddArtifact(path, fileName, name, type);            
            // Matching ignores case, so a StorageType of "azure" or "AMAZONS3" still selects the
            // direct cloud route.
            bool googleStorage = StringComparer.OrdinalIgnoreCase.Equals("Google", uploadDetails.StorageType);
            bool azureStorage = StringComparer.OrdinalIgnoreCase.Equals("Azure", uploadDetails.StorageType);
            bool amazonS3Storage = StringComparer.OrdinalIgnoreCase.Equals("AmazonS3", uploadDetails.StorageType);

            string storageName = "LandeDex";

            if (googleStorage || azureStorage || amazonS3Storage)
            {
                // The size is read before the upload and is reported to UpdateArtifact once the
                // bytes are stored.
                long fileSize = FileSystemUtility.GetFileSize(path);                                

                storageName = googleStorage ? "Google" : (azureStorage ? "Azure Blob" : "Amazon S3");
                
                try
                {
                    // Normal prints this header now and OK at the end. Verbose prints only the
                    // callback's progress lines, and any other value prints nothing.
                    if (verbosity == UploadVerbosity.Normal)
                    {
                        long fileLength = FileSystemUtility.GetFileSize(path);
                        var defaultMessageText = string.Format("Uploading artifact {0} ({1} bytes)...", Path.GetFileName(path), fileLength.ToString("N0"));
                        write?.Invoke(defaultMessageText);
                    }

                    Action<long, long, int> uploadCallback = (totalBytes, uploadedBytes, percentCompleted) =>
                    {
                        // The leading carriage return makes each update overwrite the same console
                        // line, and a newline is added only at 100%. For example, 1234567 bytes at
                        // 40% shows (1,234,567 bytes)...40% in a culture that groups digits with
                        // commas.
                        var messageText = string.Format("\rUploading artifact {0} ({1} bytes)...{2}%{3}", 
                                Path.GetFileName(path), totalBytes.ToString("N0"), percentCompleted, percentCompleted == 100 ? Environment.NewLine : string.Empty);

                        if (verbosity == UploadVerbosity.Verbose)
                        {
                            write?.Invoke(messageText);
                        }
                    };

                    // uploading to cloud storage directly (Google Cloud Storage, Azure Blob Storage or Amazon S3)

                    int timeout = EnvironmentUtility.GetTweakEnvironmentVariable("LANDEDEX_ARTIFACT_UPLOAD_TIMEOUT", 600) * 1000; // 10 mins                    

                    // For Azure, a content-disposition header names the download after fileName
                    // without directories. Embedded quotes are backslash-escaped, so a"b.zip
                    // becomes filename="a\"b.zip".
                    if (azureStorage)
                    {
                        // https://msdn.microsoft.com/en-us/library/azure/dd179439.aspx

                        var headers = new Dictionary<string, string>
                        {
                            { "x-ms-blob-content-disposition", $"attachment; filename=\"{Path.GetFileName(fileName).Replace("\"", "\\\"")}\"" }
                        };

                        // Wait blocks this thread until the async upload finishes. A failure
                        // surfaces as an AggregateException, which the catch below wraps as the
                        // inner exception.
                        Task.Run(async () => await WebTransferUtility.UploadWithProgressAzure(path, uploadDetails.UploadUrl, timeout, headers, uploadCallback)).Wait();
                    }
                    else
                    {
                        Task.Run(async () => await WebTransferUtility.UploadWithProgress(path, uploadDetails.UploadUrl, timeout, null, uploadCallback)).Wait();
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error uploading artifact to {0} storage: {1}", storageName, ex.ToString());
                    throw new Exception(string.Format("Error uploading artifact the storage: {0}", ex.Message), ex);
                }

                // finish uploading
                try
                {
                    // This is reached only after the storage upload returned without error. Its
                    // own catch lets the trace tell which of the two steps failed.
                    RestBuildServices.UpdateArtifact(path, fileName, fileSize);
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error finishing artifact upload to {0} storage: {1}", storageName, ex.ToString());
                    throw new Exception(string.Format("Error finishing artifact upload to the storage: {0}", ex.Message), ex);
                }
                                
                if (verbosity == UploadVerbosity.Normal)
                {
                    write?.Invoke("OK" + Environment.NewLine);
                }
            }
            else
            {
                // uploading directly to landedex
                try
                {
                    // Cloud and service uploads share the storage name "LandeDex" in trace output;
                    // this branch sends no progress or OK output and no UpdateArtifact call.
                    Task.Run(async () => await WebTransferUtility.UploadAsFile(uploadDetails.UploadUrl, path)).Wait();
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error uploading artifact to {0} storage: {1}", storageName, ex.ToString());
                    throw new Exception(string.Format("Error uploading artifact the storage: {0}", ex.Message), ex);
                }
            }
        }

        public static void DownloadFile(string url, string fileName, int? timeout = null, Action<string> write = null)
        {
            // Seconds from the tweak variable are scaled by 1000, so the default 300 becomes
            // 300000. This value is used only when the caller passes no timeout.
            int defaultTimeout = EnvironmentUtility.GetTweakEnvironmentVariable("LANDEDEX_FILE_DOWNLOAD_TIMEOUT", 300) * 1000; // 5 mins

            Action<long, long, int> downloadCallback = (totalBytes, uploadedBytes, percentCompleted) =>
            {
                // Progress uses the same single-line overwrite scheme as the upload, but it is
                // written whenever a callback is given, since this method takes no verbosity.
                var messageText = string.Format("\rDownloading {0} ({1} bytes)...{2}%{3}", Path.GetFileName(fileName), totalBytes.ToString("N0"), percentCompleted, percentCompleted == 100 ? Environment.NewLine : string.Empty);
                write?.Invoke(messageText);
            };

            try
            {
                Task.Run(async () => await WebTransferUtility.DownloadWithProgress(url, 0, fileName, timeout != null ? timeout.Value : defaultTimeout, null, downloadCallback)).Wait();
            }
            catch (Exception ex)
            {
                // Wait usually wraps the real error in an AggregateException. So the inner
                // exception, when present, is appended to the message and becomes the new
                // exception's inner exception in place of the aggregate.
                throw new Exception(string.Format("Error downloading remote file: {0}{1}", ex.Message, ex.InnerException != null ? "\nInner Exception: " + ex.InnerException.Message : string.Empty), ex.InnerException != null ? ex.InnerException : ex);
            }
        }
    }
}
