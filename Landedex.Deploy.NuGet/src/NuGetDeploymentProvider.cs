/*
 * Pushes NuGet and symbol packages from a deployment context to a gallery or symbol server over
 * HTTP PUT. Deploy reads the provider settings, picks the artifacts, orders them by file extension
 * and hands each one to DeployArtifact. DeployArtifact downloads the package to a temp directory,
 * chooses the target server by package kind and calls PublishPackage. PublishPackage resolves the
 * push endpoint, retries once on a 500 and records 409 conflicts in skippedArtifacts, while
 * PublishPackageCore builds the authenticated multipart request and parses the reply, first
 * swapping in a verify-scope key from GetSecureApiKey when asked. The console, context and skipped
 * list are instance fields set by Deploy, so the other methods rely on Deploy having started.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Landedex;
using Landedex.Deploy;
using NuGet.Packaging;
using NuGet.Versioning;
using Trace = System.Diagnostics.Trace;

namespace Landedex.Deploy.NuGet
{
    public class NuGetDeploymentProvider : DeploymentProviderBase, IDeploymentProvider
    {
        public static readonly string DefaultGalleryServerUrl = "https://www.nuget.org";
        public static readonly string DefaultSymbolServerUrl = "https://nuget.smbsrc.net";
        private const int DefaultTimeoutMinutes = 10;
        private const string ServiceEndpoint = "/api/v2/package";
        private const string SymbolsEndpoint = "/api/v2/symbolpackage";
        private const string ApiKeyHeader = "X-NuGet-ApiKey";
        private const string UserAgentTemplate = "{0}/{1} ({2})";

        /// <summary>
        /// Assigned at the start of Deploy and read by the publishing methods, which receive the
        /// console and job context only through these fields.
        /// </summary>
        private IDeploymentConsole console;
        private IDeploymentContext context;
        private IDictionary<string, string> providerSettings;
        /// <summary>
        /// Holds the names, without their last extension, of packages the server answered with a
        /// skip; recreated on each Deploy and consulted before pushing a .snupkg.
        /// </summary>
        private IList<string> skippedArtifacts;

        public async Task Deploy(IDeploymentConsole console, IDeploymentContext context, IDictionary<string, string> providerSettings, CancellationToken cancellationToken)
        {
            this.console = console;
            this.context = context;
            this.providerSettings = providerSettings;

            IEnumerable<DeployableArtifact> artifacts = null;

            // A non-blank artifact setting hands selection to FilterArtifacts; otherwise only
            // artifacts typed as NuGet packages are pushed.
            string artifactSetting = providerSettings.ContainsKey("artifact") ? providerSettings["artifact"] : null;
            if (!string.IsNullOrWhiteSpace(artifactSetting))
            {
                artifacts = FilterArtifacts(context.Artifacts, artifactSetting);
            }
            else
            {
                artifacts = context.Artifacts.Where(a => a.Type == ArtifactType.NuGetPackage);
            }

            string nuGetServer = GetOptionalSetting(providerSettings, "server");
            // A blank server or either bare gallery host name maps to the default gallery URL; any
            // other value is used as given and normalized later by PublishPackage.
            if (string.IsNullOrEmpty(nuGetServer) || nuGetServer.Equals("nuget.org", StringComparison.OrdinalIgnoreCase) || nuGetServer.Equals("www.nuget.org", StringComparison.OrdinalIgnoreCase))
            {
                nuGetServer = DefaultGalleryServerUrl;
            }

            string symbolServer = GetOptionalSetting(providerSettings, "symbol_server");
            // Only the value true, in any letter case, enables skipping; a missing or different
            // value leaves symbol packages in.
            bool skipSymbols = providerSettings.ContainsKey("skip_symbols") ? "true".Equals(providerSettings["skip_symbols"], StringComparison.OrdinalIgnoreCase) : false;

            string apiKey = GetMandatorySetting(providerSettings, "api_key");
            string username = GetOptionalSetting(providerSettings, "username");

            int uploadedArtifacts = 0;

            skippedArtifacts = new List<string>();

            // Ordering by extension puts .nupkg files before .snupkg files, including
            // .symbols.nupkg files, whose last extension is also .nupkg. As a result, a main
            // package the server skipped is already in skippedArtifacts when its .snupkg comes up.
            // Cancellation is checked before each artifact, and the first exception from a push
            // ends the loop.
            foreach (var artifact in artifacts.OrderBy(a => Path.GetExtension(a.FileName)))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var isUploaded = await DeployArtifact(artifact, apiKey, username, nuGetServer, symbolServer, skipSymbols, cancellationToken);
                if (isUploaded)
                {
                    uploadedArtifacts++;
                }
            }

            // here we calculate an approximate number of published packages.
            var adjust = skippedArtifacts.Count() * 2;
            // Each skipped entry takes two off the count, and the result is floored at zero; for
            // example, four counted artifacts with one skip give 2, and one counted artifact with
            // one skip gives 0.
            uploadedArtifacts = uploadedArtifacts - adjust;
            if (uploadedArtifacts < 0)
            {
                uploadedArtifacts = 0;
            }

            // This first message covers a context that had artifacts where nothing was counted and
            // nothing was skipped, which points at the artifact filter rather than at the server.
            if (uploadedArtifacts == 0 && context.Artifacts.Count > 0 && skippedArtifacts.Count == 0)
            {
                console.WriteLine("No artifacts were uploaded. Make sure you have specified correct artifacts filter.", ConsoleColor.Black, ConsoleColor.Yellow);
            }
            else if (uploadedArtifacts == 0)
            {
                console.WriteLine("No packages were pushed.", ConsoleColor.Black, ConsoleColor.Yellow);
            }
            else
            {
                console.WriteLine($"Total packages published: {uploadedArtifacts}");
            }
        }

        /// <summary>
        /// Returns false only for symbol packages when skip_symbols is set. Every other path that
        /// does not throw returns true and is counted by Deploy, including a .snupkg that was not
        /// pushed because its main package had been skipped.
        /// </summary>
        private async Task<bool> DeployArtifact(DeployableArtifact artifact, string apiKey, string username, string nuGetServer, string symbolServer, bool skipSymbols, CancellationToken cancellationToken)
        {
            // Both are case-insensitive suffix tests on the artifact file name; a name matching
            // neither is treated as a main package.
            bool isSymbolPackage = artifact.FileName.EndsWith(".symbols.nupkg", StringComparison.OrdinalIgnoreCase);
            bool isSnupkgPackage = artifact.FileName.EndsWith(".snupkg", StringComparison.OrdinalIgnoreCase);

            if ((isSymbolPackage || isSnupkgPackage) && skipSymbols)
            {
                return false;
            }

            if (string.IsNullOrEmpty(symbolServer))
            {
                // test the file extension to find out whether it's a symbol package (.symbols.nupkg)
                // or an additional package with external symbols (.snupkg)
                     
                symbolServer = isSnupkgPackage
                    ? DefaultGalleryServerUrl
                    : DefaultSymbolServerUrl;
            }

            // download artifact
            var download = await DownloadArtifactToTempFile(console, context, artifact);
            // Captured before the try so that the finally block removes the download even when a
            // push throws.
            var tempPath = download.TempDirectory;

            try
            {
                // When called from Deploy the server is never empty, because Deploy substitutes
                // the default gallery for a blank setting, so main packages take this branch.
                if (!isSymbolPackage && !isSnupkgPackage && !string.IsNullOrEmpty(nuGetServer))
                {
                    // publish NuGet package - only if server is provided
                    await PublishPackage(download.LocalPath, nuGetServer, apiKey, username, cancellationToken);
                }
                else if (isSymbolPackage)
                {
                    // publish symbols to symbol server
                    bool useVerifyEndpoint = symbolServer.IndexOf("://nuget.smbsrc.net", StringComparison.OrdinalIgnoreCase) != -1;
                    // Pushes whose symbol server URL contains the default symbol server's host
                    // first obtain a verify-scope key from the gallery; other symbol servers get
                    // the plain API key.
                    await PublishPackage(download.LocalPath, symbolServer, apiKey, username, cancellationToken, useVerifyEndpoint);
                }
                else if (isSnupkgPackage && !skippedArtifacts.Contains(Path.GetFileNameWithoutExtension(artifact.FileName), StringComparer.OrdinalIgnoreCase))
                {
                    // a .snupkg is published only if the corresponding .nupkg package has not been skipped (already published).
                    await PublishPackage(download.LocalPath, symbolServer, apiKey, username, cancellationToken, false, true);
                }
                // Reached after any of the branches, or after none of them, so a .snupkg whose
                // main package was skipped still reports true.
                return true;
            }
            finally
            {
                // always clean up temp directory
                DeleteTempPath(tempPath);
            }
        }

        /// <summary>
        /// Turns a source URL into a push endpoint, pushes with at most one retry, and sorts the
        /// outcome into success, skip or failure; only failure throws.
        /// </summary>
        private async Task PublishPackage(string packagePath, string sourceUrl, string apikey, string username, CancellationToken cancellationToken, bool useVerifyScopeKey = false, bool symbolsEndpoint = false)
        {
            // normalize NuGet source path
            if (sourceUrl.EndsWith("/index.json", StringComparison.OrdinalIgnoreCase))
            {
                // remove /index.json part
                sourceUrl = sourceUrl.Substring(0, sourceUrl.LastIndexOf("/") + 1);
            }

            // After the trimming above, a source ending in /feed/index.json becomes one ending in
            // /feed/. GetServiceEndpointUrl then keeps it as the full endpoint because its path is
            // not empty.
            Uri sourceUri;
            try
            {
                sourceUri = new Uri(sourceUrl);
            }
            catch
            {
                // Any parse failure, including a relative or malformed string, is replaced by an
                // exception that names the offending URL.
                throw new Exception($"Invalid NuGet source URL: {sourceUrl}");
            }

            sourceUri = GetServiceEndpointUrl(sourceUri, symbolsEndpoint);

            // Prints the normalized source URL, not the resolved endpoint that the request
            // actually goes to.
            console.Write($"Publishing {Path.GetFileName(packagePath)} to {sourceUrl.ToString()}...");
            var result = await PublishPackageCore(packagePath, sourceUri, apikey, username, cancellationToken, useVerifyScopeKey);
            if (result.StatusCode == 500) // retry once if NuGet server timed out
            {
                await Task.Delay(TimeSpan.FromSeconds(10));
                // The second result replaces the first, so a second 500 falls through to the error
                // branch below.
                result = await PublishPackageCore(packagePath, sourceUri, apikey, username, cancellationToken, useVerifyScopeKey);
            }
            if (result.Success)
            {
                console.WriteLine("OK", ConsoleColor.Green);
            }
            else if (result.StatusCode == 409 || sourceUrl.IndexOf("symbolsource.org/", StringComparison.OrdinalIgnoreCase) != -1)
            {
                // A 409 Conflict is reported as skipped instead of thrown. Any failed push to a
                // source URL containing symbolsource.org is treated the same way.
                console.Write("Skipped", ConsoleColor.Yellow);
                console.WriteLine($" ({result.ErrorMessage ?? result.ReasonPhrase})", ConsoleColor.Gray);
                // Keyed by file name minus its last extension so that DeployArtifact can match a
                // later .snupkg against it and Deploy can adjust its total.
                skippedArtifacts.Add(Path.GetFileNameWithoutExtension(packagePath));
            }
            else
            {
                console.WriteLine("");      // insert new line because in case of error API doesn't return any new line character in output
                throw new Exception($"Error publishing package. NuGet server returned {result.StatusCode}: {result.ErrorMessage ?? result.ReasonPhrase}");
            }
        }

        /// <summary>
        /// Carries one push attempt's outcome from PublishPackageCore to PublishPackage;
        /// ErrorMessage stays null unless the body held a recognizable error.
        /// </summary>
        public class PublishResults
        {
            public bool Success { get; set; }

            public int StatusCode { get; set; }

            public string ReasonPhrase { get; set; }

            public string ErrorMessage { get; set; }

            public string RawResponseText { get; set; }
        }

        /// <summary>
        /// Makes a single PUT attempt and reports HTTP failures through PublishResults rather than
        /// throwing; exceptions come only from fetching the verify-scope key or from sending the
        /// request.
        /// </summary>
        private async Task<PublishResults> PublishPackageCore(string packagePath, Uri sourceUrl, string apikey, string username, CancellationToken cancellationToken, bool useVerifyScopeKey = false)
        {
            if (useVerifyScopeKey)
            {
                try
                {
                    apikey = await GetSecureApiKey(apikey, sourceUrl, packagePath, cancellationToken);
                }
                catch (Exception ex)
                {
                    throw new Exception("Error requesting a verify-scope key: " + ex.Message, ex);
                }
            }

            using (var client = new HttpClient())
            {
                // A new HttpClient is built per call, so the headers set here apply to this
                // request only.
                client.DefaultRequestHeaders.Add("User-Agent", CreateUserAgentString("LandeDex"));
                // Without a username, the key goes in the API key header. With one, the username
                // and key become Basic credentials, sent with client-version and fresh session-id
                // headers.
                if (string.IsNullOrEmpty(username))
                {
                    client.DefaultRequestHeaders.Add(ApiKeyHeader, apikey);
                    client.DefaultRequestHeaders.Add("X-NuGet-Protocol-Version", "4.1.0");
                }
                else
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                        "Basic",
                        Convert.ToBase64String(Encoding.ASCII.GetBytes($"{username}:{apikey}"))
                    );
                    client.DefaultRequestHeaders.Add("X-NuGet-Client-Version", $"5.2.0");
                    client.DefaultRequestHeaders.Add("X-NuGet-Session-Id", Guid.NewGuid().ToString());
                }
                // Allows ten minutes for large package uploads before the request is cancelled.
                client.Timeout = TimeSpan.FromMinutes(DefaultTimeoutMinutes);
                // The boundary is a run of dashes followed by the current local time in ticks, in
                // hexadecimal, so successive pushes get distinct boundaries.
                using (var content = new MultipartFormDataContent("---------------------------" + DateTime.Now.Ticks.ToString("x", System.Globalization.CultureInfo.InvariantCulture)))
                {
                    using (var packageStream = File.OpenRead(packagePath))
                    {
                        var fileContent = new StreamContent(packageStream);
                        // The package goes up as a single form part named package.
                        fileContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
                        {
                            Name = "\"package\"",
                            FileName = "\"package\""
                        };
                        fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                        content.Add(fileContent);
                        try
                        {
                            using (var response = await client.PutAsync(sourceUrl, content, cancellationToken))
                            {
                                // Success follows IsSuccessStatusCode, so any 2xx status counts as
                                // published.
                                var results = new PublishResults
                                {
                                    Success = response.IsSuccessStatusCode,
                                    StatusCode = (int)response.StatusCode,
                                    ReasonPhrase = response.ReasonPhrase,
                                };

                                try
                                {
                                    results.RawResponseText = await response.Content.ReadAsStringAsync();

                                    var jobj = JsonUtility.Deserialize<Newtonsoft.Json.Linq.JObject>(results.RawResponseText);
                                    // A top-level error string wins; otherwise the first entry of
                                    // an errors array supplies the message. A body with neither
                                    // key, or one that is not JSON, ends in the catch below and
                                    // leaves ErrorMessage null, so callers fall back to
                                    // ReasonPhrase.
                                    if (jobj?.Value<string>("error") != null)
                                    {
                                        results.ErrorMessage = jobj.Value<string>("error");
                                    }
                                    else if (jobj != null && jobj["errors"].HasValues)
                                    {
                                        results.ErrorMessage = jobj["errors"][0].Value<string>("message").Trim();
                                    }

                                    if (!results.Success)
                                    {
                                        // Only failed pushes are traced, with the response headers
                                        // flattened to one key=value line each.
                                        Trace.TraceError(
                                            "Error deploying NuGet package for jobId={0}" +
                                            "\nsourceUrl: {1}" +
                                            "\nresponse code: {2}" +
                                            "\nresponse reason: {3}" +
                                            "\nresponse headers:\n{4}" +
                                            "response raw body: {5}",
                                            context.JobId,
                                            sourceUrl,
                                            response.StatusCode,
                                            response.ReasonPhrase,
                                            string.Join("", response.Headers.Select(h => $"{h.Key}={string.Join(", ", h.Value)}\n")),
                                            results.RawResponseText
                                            );
                                    }
                                }
                                catch
                                {
                                    // ignore exceptions while parsing server response - the response may either contain helpful hints, or not, but we don't really care at this point
                                }

                                // Returned whether or not body parsing succeeded, since the status
                                // fields were filled before parsing began.
                                return results;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Rethrows as a plain Exception whose message joins the outer and
                            // inner messages, so callers see both in one line.
                            var sb = new StringBuilder(ex.Message);
                            if (ex.InnerException != null)
                            {
                                sb.Append(" ").Append(ex.InnerException.Message);
                            }
                            throw new Exception(sb.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the package id and version from the file, then uses the normal API key to ask the
        /// default gallery, regardless of the given source, to create a verification key scoped to
        /// that package.
        /// </summary>
        private async Task<string> GetSecureApiKey(string apikey, Uri sourceUrl, string packagePath, CancellationToken cancellationToken)
        {
            string id = null;
            string version = null;
            try
            {
                using (var reader = new PackageArchiveReader(packagePath))
                {
                    var identity = reader.GetIdentity();
                    id = identity.Id;
                    version = identity.Version.ToString();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("NuGet package cannot be read: " + ex.Message, ex);
            }

            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("User-Agent", CreateUserAgentString("LandeDex"));
                client.DefaultRequestHeaders.Add(ApiKeyHeader, apikey);

                // Relative resolution replaces the last segment of the base path, so
                // /api/v2/package plus package/create-verification-key/{id}/{version} yields
                // /api/v2/package/create-verification-key/{id}/{version}.
                var verifyUrl = new Uri(GetServiceEndpointUrl(new Uri(DefaultGalleryServerUrl)), $"package/create-verification-key/{id}/{version}");
                try
                {
                    using (var response = await client.PostAsync(verifyUrl, null, cancellationToken))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            throw new Exception($"Request to /api/v2/package/create-verification-key returned {(int)response.StatusCode}: {response.ReasonPhrase}");
                        }

                        var jobj = await response.Content.ReadAsAsync<Newtonsoft.Json.Linq.JObject>();
                        // A missing Key property yields a fixed literal instead of null, so the
                        // push still goes ahead and the server decides whether to accept it.
                        return jobj.Value<string>("Key") ?? "invalidapikey";
                    }
                }
                catch (Exception ex)
                {
                    var sb = new StringBuilder(ex.Message);
                    if (ex.InnerException != null)
                    {
                        sb.Append(" ").Append(ex.InnerException.Message);
                    }

                    throw new Exception(sb.ToString());
                }
            }
        }

        /// <summary>
        /// Chooses between the package and symbol-package push paths. A root URL, whose path is
        /// just /, gets that path appended, while a URL with a non-root path such as /custom/push
        /// is returned unchanged.
        /// </summary>
        private Uri GetServiceEndpointUrl(Uri baseUrl, bool symbolsEndpoint = false)
        {
            Uri fullUrl;
            string serviceEndpoint = symbolsEndpoint ? SymbolsEndpoint : ServiceEndpoint;
            if (string.IsNullOrEmpty(baseUrl.AbsolutePath.TrimStart('/')))
            {
                // If the base URL has no path, then append the push endpoint
                // /api/v2/package or /api/v2/symbolpackage
                fullUrl = new Uri(baseUrl, serviceEndpoint);
            }
            else
            {
                // Assume the URL provided is the full url to the push api endpoint
                fullUrl = baseUrl;
            }

            return fullUrl;
        }

        /// <summary>
        /// Builds a value of the form client/assemblyVersion (OS description), formatted with
        /// invariant culture; a null client throws ArgumentNullException.
        /// </summary>
        public string CreateUserAgentString(string client)
        {
            if (client == null)
            {
                throw new ArgumentNullException("client");
            }

            var assemblyVersion = typeof(NuGetDeploymentProvider).Assembly.GetName().Version;

            return String.Format(System.Globalization.CultureInfo.InvariantCulture, UserAgentTemplate, client, assemblyVersion, Environment.OSVersion);
        }
    }
}
