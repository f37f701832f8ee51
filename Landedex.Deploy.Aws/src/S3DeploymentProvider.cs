/*
 * Uploads build artifacts to an S3 bucket, optionally under a folder prefix. Deploy reads its
 * flags, parses the "headers" setting into _customHeaders, and filters the artifacts. It can clear
 * the destination prefix, then uploads each artifact either whole or, for zips with unzip on, as
 * its extracted files, gzipping files that match the gzip_files globs. Every upload passes through
 * UploadFile, which builds the key, ACL, storage class and headers from the settings stored by
 * Deploy. A new S3 client is created for each RemoveFiles call and for each file uploaded.
 */
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Landedex.Utilities;
using MimeMapping;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace Landedex.Deploy.Aws
{
    public class S3DeploymentProvider : DeploymentProviderBase, IDeploymentProvider
    {
        IDeploymentConsole console;
        IDeploymentContext context;
        IDictionary<string, string> providerSettings;
        /// <summary>
        /// Filled by ParseCustomHeaders, mapping a file glob to the header names and values applied
        /// to matching files. A file matching several globs gets the headers of all of them, and
        /// for a repeated name the glob enumerated last wins.
        /// </summary>
        Dictionary<FileGlob, Dictionary<string, string>> _customHeaders = new Dictionary<FileGlob, Dictionary<string, string>>();

        public async Task Deploy(IDeploymentConsole console, IDeploymentContext context, IDictionary<string, string> providerSettings, CancellationToken cancellationToken)
        {
            this.console = console;
            this.context = context;
            this.providerSettings = providerSettings;

            // Each boolean setting is true only when its value is "true", ignoring case. An absent
            // setting or any other value counts as false.
            bool unzip = (providerSettings.ContainsKey("unzip") ? "true".Equals(providerSettings["unzip"], StringComparison.OrdinalIgnoreCase) : false);
            bool removeFiles = (providerSettings.ContainsKey("remove_files") ? "true".Equals(providerSettings["remove_files"], StringComparison.OrdinalIgnoreCase) : false);

            ParseCustomHeaders(GetOptionalSetting(providerSettings, "headers"));

            var artifactsFilter = providerSettings.ContainsKey("artifact") ? providerSettings["artifact"] : null;

            var artifacts = FilterArtifacts(context.Artifacts, artifactsFilter).ToList();

            // Files are removed only when at least one artifact was selected, so a filter that
            // matches nothing leaves the bucket untouched.
            if (artifacts.Count == 0 && context.Artifacts.Count > 0)
              console.WriteLine("No artifacts were uploaded. Make sure you have specified correct artifacts filter.", ConsoleColor.Black, ConsoleColor.Yellow);
            else if (artifacts.Count == 0)
              console.WriteLine("No artifacts were uploaded.", ConsoleColor.Black, ConsoleColor.Yellow);
            else if (removeFiles)
            {
                await RemoveFiles(cancellationToken);
            }

            foreach (var artifact in artifacts)
            {
                // Unzip applies only to Zip artifacts. Other types are uploaded whole even when
                // unzip is set.
                if (unzip && artifact.Type == ArtifactType.Zip)
                    await UnpackArtifact(artifact, cancellationToken);
                else
                    await UploadArtifact(artifact, cancellationToken);
            }
        }

        /// <summary>
        /// Deletes every object under the folder prefix before the upload, fetching listings in
        /// pages of at most 100 keys. Folder "site" gives prefix "site/", so "site2/x" is kept.
        /// With no folder the prefix is "", which lists the whole bucket.
        /// </summary>
        async Task RemoveFiles(CancellationToken cancellationToken)
        {
            console.WriteLine("Removing files at destination before upload");

            string bucket = GetMandatorySetting(providerSettings, "bucket"),
            folder = SanitizePath(GetOptionalSetting(providerSettings, "folder"));

            int totalDeleted = 0;

            using (var s3 = GetS3Client())
            {
                var request = new ListObjectsV2Request()
                {
                    BucketName = bucket,
                    Prefix = string.IsNullOrWhiteSpace(folder) ? "" : folder + "/",
                    MaxKeys = 100
                };

                ListObjectsV2Response response;
                do
                {
                    response = await s3.ListObjectsV2Async(request);
                    // S3Objects can be null, for example on an empty listing, so an empty list
                    // stands in to keep the loop from throwing.
                    foreach (var item in response.S3Objects ?? new List<S3Object>())
                    {
                        // Cancellation is checked before each delete. Objects removed before that
                        // point stay deleted.
                        cancellationToken.ThrowIfCancellationRequested();
                        console.Write($"Deleting {item.Key}...", ConsoleColor.DarkGray);
                        await s3.DeleteObjectAsync(bucket, item.Key, cancellationToken);
                        console.WriteLine("OK", ConsoleColor.DarkGreen);
                        totalDeleted++;
                    }

                    // A truncated listing carries a continuation token; copying it into the reused
                    // request fetches the next page until IsTruncated is false.
                    request.ContinuationToken = response.NextContinuationToken;
                }
                while (response.IsTruncated == true);
            }

            console.WriteLine(string.Format("Total files deleted: {0}", totalDeleted));
        }

        /// <summary>
        /// Downloads the zip to a temp location, extracts it to a second temp path, and uploads
        /// every file under its path relative to the extraction folder. The finally block deletes
        /// both temp paths on success, failure or cancellation.
        /// </summary>
        async Task UnpackArtifact(DeployableArtifact artifact, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string bucket       = GetMandatorySetting(providerSettings, "bucket"),
            folder              = SanitizePath(GetOptionalSetting(providerSettings, "folder")),
            gzipFilesFilter     = GetOptionalSetting(providerSettings, "gzip_files");

            console.WriteLine($"Unzipping artifact \"{artifact.FileName}\" to Amazon S3 bucket \"{bucket}\" {(string.IsNullOrEmpty(folder) ? "" : $"folder \"{folder}\"")}");

            string tempArtifactPath = null;
            string unzipPath = null;
            try
            {
                var results = await DownloadArtifactToTempFile(console, context, artifact);
                tempArtifactPath = results.TempDirectory;

                unzipPath = DeploymentProviderBase.CreateTempPath();
                ZipFile.ExtractToDirectory(results.LocalPath, unzipPath);

                int totalFiles = 0;

                // adjust glob paths to work with \ on Windows
                FileGlob[] gzipGlobs    = new FileGlob[] { };

                if (!string.IsNullOrWhiteSpace(gzipFilesFilter))    gzipGlobs     = gzipFilesFilter.SplitList().Select(p => new FileGlob(p.Replace("/", @"\"))).ToArray();

                foreach (var filePath in Directory.GetFiles(unzipPath, "*.*", System.IO.SearchOption.AllDirectories))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Substring leaves the path below the extraction folder, beginning with a
                    // separator, before SanitizePath processes it. Gzip globs and custom-header
                    // globs are matched against this value.
                    string relativeFilePath = SanitizePath(filePath.Substring(unzipPath.Length));
                    bool gzipBlob           = gzipGlobs.Any(glob => glob.IsMatch(relativeFilePath));

                    if (gzipBlob)
                    {
                        // The compressed copy is written next to the extracted file. The inner
                        // using blocks dispose the GZipStream before the copy is reopened, so the
                        // compressed data is fully written when it is read. The upload keeps the
                        // original relative path, not the .gz name, and is marked with
                        // Content-Encoding gzip.
                        string gzFilePath = filePath + ".gz";
                        using (var sourceB = File.OpenRead(filePath))
                        {
                            using (FileStream destB = File.Create(gzFilePath))
                            using (GZipStream bodyStream = new GZipStream(destB, CompressionMode.Compress))
                            {
                                await sourceB.CopyToAsync(bodyStream);
                            }
                        }

                        using (var sourceC = File.OpenRead(gzFilePath))
                        {
                            await UploadFile(sourceC, gzipBlob, relativeFilePath, cancellationToken);
                        }
                    }
                    else
                    {
                        using (var sourceA = File.OpenRead(filePath))
                        {
                            await UploadFile(sourceA, gzipBlob, relativeFilePath, cancellationToken);
                        }
                    }
                    totalFiles++;
                }

                console.WriteLine(string.Format("Total files uploaded:{0}", totalFiles));
            }
            finally
            {
                DeploymentProviderBase.DeleteTempPath(tempArtifactPath);
                DeploymentProviderBase.DeleteTempPath(unzipPath);
            }
        }

        async Task UploadArtifact(DeployableArtifact artifact, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            using (Stream sourceStream = await GetArtifactSourceStream(artifact))
            {
                // Whole artifacts are uploaded under their file name only, never gzipped. A
                // downloaded artifact's stream has no length: S3 is given the artifact's size.
                await UploadFile(sourceStream, false, artifact.FileName, cancellationToken, sourceStream.CanSeek ? (long?)null : artifact.Size);
            }
        }

        /// <summary>
        /// Builds one PutObject request and sends it. Folder "site" with relative path "css/a.css"
        /// gives key "site/css/a.css" before SanitizePath. Headers are applied in order:
        /// Content-Type, then Content-Encoding, then matching custom headers, which overwrite
        /// either of the first two when the names match. The local headers dictionary only mirrors
        /// them for the console line.
        /// </summary>
        async Task UploadFile(Stream sourceStream, bool gzipped, string relativeFilePath, CancellationToken cancellationToken, long? contentLength = null)
        {
            cancellationToken.ThrowIfCancellationRequested();

            bool setContentType = (providerSettings.ContainsKey("set_content_type") ? "true".Equals(providerSettings["set_content_type"], StringComparison.OrdinalIgnoreCase) : false);

            string bucket   = GetMandatorySetting(providerSettings, "bucket"),
            folder          = SanitizePath(GetOptionalSetting(providerSettings, "folder"));

            bool encrypt    = (providerSettings.ContainsKey("encrypt")          ? "true".Equals(providerSettings["encrypt"], StringComparison.OrdinalIgnoreCase) : false);

            // Each upload creates and disposes its own client.
            using (var client = GetS3Client())
            {
                var putRequest = new PutObjectRequest
                {
                    BucketName    = bucket,
                    Key           = SanitizePath(!string.IsNullOrWhiteSpace(folder) ? folder + '/' + relativeFilePath : relativeFilePath),
                    InputStream   = sourceStream,
                    AutoCloseStream = true,
                    ServerSideEncryptionMethod = encrypt ? ServerSideEncryptionMethod.AES256 : ServerSideEncryptionMethod.None
                };
                // Only whole artifacts pass a length, and only when their stream cannot seek.
                if (contentLength.HasValue)
                    putRequest.Headers.ContentLength = contentLength.Value;

                // set_public adds the PublicRead canned ACL, and reduced_redundancy selects the
                // ReducedRedundancy storage class. Both follow the same "true"-only rule as the
                // other flags.
                if ((providerSettings.ContainsKey("set_public")         ? "true".Equals(providerSettings["set_public"], StringComparison.OrdinalIgnoreCase)         : false)) putRequest.CannedACL = S3CannedACL.PublicRead;
                if ((providerSettings.ContainsKey("reduced_redundancy") ? "true".Equals(providerSettings["reduced_redundancy"], StringComparison.OrdinalIgnoreCase) : false)) putRequest.StorageClass = S3StorageClass.ReducedRedundancy;

                var headers = new Dictionary<string, string>();

                if (setContentType) {
                    putRequest.Headers["Content-Type"] = GetFileContentType(relativeFilePath);
                    headers ["Content-Type"] = putRequest.Headers["Content-Type"];
                }

                if (gzipped) {
                    putRequest.Headers["Content-Encoding"] = "gzip";
                    headers ["Content-Encoding"] = "gzip";
                }

                // For whole artifacts the relative path is the artifact's file name, so
                // custom-header globs are matched against that name alone.
                foreach (var glob in _customHeaders.Keys)
                {
                    if (glob.IsMatch(relativeFilePath))
                    {
                        foreach (var key in _customHeaders[glob].Keys)
                        {
                            putRequest.Headers[key] = _customHeaders[glob][key];
                            headers [key] = putRequest.Headers[key];
                        }
                    }
                }

                console.Write($"Uploading{(gzipped ? " gzipped" : "")} \"{relativeFilePath}\" to \"{putRequest.BucketName}/{putRequest.Key}\"");

                if (headers.Count > 0)
                    console.Write($" ({string.Join(", ", headers.Select(p => p.Key + ": " + p.Value))})", ConsoleColor.DarkGray);

                console.Write("...");

                await client.PutObjectAsync(putRequest, cancellationToken);

                console.WriteLine("OK", ConsoleColor.Green);
            }
        }

        /// <summary>
        /// Returns a new client on every call; callers dispose it. Without a region setting, the
        /// client uses the URL from GetTweakEnvironmentVariable, called with the name
        /// AWS_ENDPOINT_URL_S3 and the global endpoint as defaults. With a region, the config is
        /// replaced by one holding only RegionEndpoint and the retry count, so no ServiceURL is
        /// set. A retry count that is missing or not an integer becomes 0.
        /// </summary>
        IAmazonS3 GetS3Client()
        {
            int maxErrorRetry = 0;
            int.TryParse(GetOptionalSetting(providerSettings, "max_error_retry"), out maxErrorRetry);

            var config = new AmazonS3Config()
            {
                ServiceURL = EnvironmentUtility.GetTweakEnvironmentVariable("AWS_ENDPOINT_URL_S3", "https://s3.amazonaws.com"),
                MaxErrorRetry = maxErrorRetry
            };
            string region = GetOptionalSetting(providerSettings, "region");
            if (!string.IsNullOrEmpty(region))
            {
                config = new AmazonS3Config
                {
                    RegionEndpoint = RegionEndpoint.GetBySystemName(region),
                    MaxErrorRetry = maxErrorRetry
                };
            }
            string awsAccessKeyId = GetMandatorySetting(providerSettings, "access_key_id");
            string awsSecretAccessKey = GetMandatorySetting(providerSettings, "secret_access_key");

            return new AmazonS3Client(awsAccessKeyId, awsSecretAccessKey, config);
        }

        /// <summary>
        /// ExtraMimeMaps is checked first by extension, including the dot, for example ".js".
        /// Otherwise MimeUtility maps the file name. Gzipped files are typed by their original
        /// name, since their key has no ".gz".
        /// </summary>
        string GetFileContentType(string fileName)
        {
            var extension = Path.GetExtension(fileName);
            if (ExtraMimeMaps.ContainsKey(extension))
                return ExtraMimeMaps[extension];
            return MimeUtility.GetMimeMapping(fileName);
        }

        /// <summary>
        /// Reads a block in which each unindented line is a file glob and the indented lines after
        /// it are "Name: Value" headers for that glob. For example, "*.html" followed by "
        /// Cache-Control: no-cache" maps *.html to that header. An indented line before any glob, a
        /// header without a colon, or an empty name or value throws.
        /// </summary>
        void ParseCustomHeaders(string headers)
        {
            if (string.IsNullOrWhiteSpace(headers))
                return;

            Dictionary<string, string> fileHeaders = null;
            // Splitting on \n and trimming \r accepts both line-ending styles. Only truly empty
            // lines are skipped: a line of just spaces counts as a header line and then throws.
            foreach (var line in headers.Split('\n').Select(l => l.Trim('\r')).Where(l => l.Length > 0))
            {
                if (fileHeaders == null && Char.IsWhiteSpace(line[0]))
                {
                    throw new Exception("Incorrect custom headers configuration.");
                }
                else if (!Char.IsWhiteSpace(line[0]))
                {
                    var fileName = new FileGlob(line.Replace("/", @"\"));
                    fileHeaders = new Dictionary<string, string>();
                    _customHeaders[fileName] = fileHeaders;
                }
                else
                {
                    var header = line.Trim();

                    var separatorPos = header.IndexOf(":");
                    if (separatorPos == -1)
                        throw new Exception("Incorrect header configuration: " + header);

                    var headerName = header.Substring(0, separatorPos).Trim();
                    // The split is at the first colon, so a value may itself contain colons.
                    var headerValue = header.Substring(separatorPos + 1).Trim();
                    if (headerName == string.Empty || headerValue == string.Empty)
                        throw new Exception("Incorrect header configuration: " + header);

                    fileHeaders[headerName] = headerValue;
                }
            }
        }
    }
}
