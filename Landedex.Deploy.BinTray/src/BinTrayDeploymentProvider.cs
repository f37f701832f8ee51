/*
 * Uploads each deployable artifact chosen by an optional "artifact" filter to a BinTray repository
 * over HTTP. Deploy stores the console, context and settings in fields, then awaits UploadArtifact
 * for each matching artifact in turn, so uploads run one at a time. UploadArtifact reads mandatory
 * and optional settings, builds the content path and query flags, and PUTs the artifact stream
 * with Basic authentication. A non-success response becomes an exception carrying the status code
 * and, when present, the server's message.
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
using Newtonsoft.Json.Linq;

namespace Landedex.Deploy.BinTray
{
    public class BinTrayDeploymentProvider : DeploymentProviderBase, IDeploymentProvider
    {
        /// <summary>
        /// These three fields are set by Deploy and read by UploadArtifact, so they must be
        /// assigned before any upload and hold the state of the current deployment.
        /// </summary>
        private IDeploymentConsole console;
        private IDeploymentContext context;
        private IDictionary<string, string> providerSettings;

        public async Task Deploy(IDeploymentConsole console, IDeploymentContext context, IDictionary<string, string> providerSettings, CancellationToken cancellationToken)
        {
            this.console = console;
            this.context = context;
            this.providerSettings = providerSettings;

            // Without an "artifact" setting the filter is null and is passed on as null to
            // FilterArtifacts.
            var filter = providerSettings.ContainsKey("artifact") ? providerSettings["artifact"] : null;
            var artifacts = FilterArtifacts(context.Artifacts, filter);

            // An empty selection only prints a warning; the loop below then does nothing and
            // Deploy completes without error.
            if (artifacts.Count() == 0)
            {
                console.WriteLine("No artifacts were published. Make sure you have specified correct artifacts filter.", ConsoleColor.Black, ConsoleColor.Yellow);
            }

            foreach (var artifact in artifacts)
            {
                await UploadArtifact(artifact, cancellationToken);
            }
        }

        private async Task UploadArtifact(DeployableArtifact artifact, CancellationToken cancellationToken)
        {
            // Checked before each artifact, so a cancellation between uploads stops the remaining
            // ones.
            cancellationToken.ThrowIfCancellationRequested();

            // https://bintray.com/docs/usermanual/uploads/uploads_uploadingcontent.html#_pushing_the_first_file_version_v1_0_0_to_bintray_using_cURL
            var username = GetMandatorySetting(providerSettings, "username");
            var apiKey = GetMandatorySetting(providerSettings, "api_key");
            var subject = GetMandatorySetting(providerSettings, "subject");
            var repo = GetMandatorySetting(providerSettings, "repo");
            var package = GetMandatorySetting(providerSettings, "package");
            var version = GetOptionalSetting(providerSettings, "version");
            // A missing or empty "version" setting falls back to the build version from the
            // context.
            if (string.IsNullOrEmpty(version))
            {
                version = context.BuildVersion; // default to build number
            }
            
            var filename = Path.GetFileName(artifact.FileName);
            // These flags are true only for a value equal to "true", ignoring case; any other
            // value or a missing key gives false.
            var publish = providerSettings.ContainsKey("publish") ? "true".Equals(providerSettings["publish"], StringComparison.OrdinalIgnoreCase) : false;
            var override_Renamed = providerSettings.ContainsKey("override") ? "true".Equals(providerSettings["override"], StringComparison.OrdinalIgnoreCase) : false;
            var explode = providerSettings.ContainsKey("explode") ? "true".Equals(providerSettings["explode"], StringComparison.OrdinalIgnoreCase) : false;

            // optional explode flag
            var fileExt = Path.GetExtension(filename).ToLowerInvariant();
            // Explode is kept only for the listed archive extensions, which are lowered first;
            // e.g. explode=true with "App.ZIP" stays true, with "app.exe" becomes false.
            explode = explode && (fileExt == ".zip" || fileExt == ".tar" || fileExt == ".gz" || fileExt == ".gzip" || fileExt == ".boz" || fileExt == ".bz2");

            // Only the file name part is kept, e.g. subject "s", repo "r", package "p", version
            // "1.2" and "out/app.zip" give "s/r/p/1.2/app.zip".
            var destinationPath = $"{subject}/{repo}/{package}/{version}/{filename}";
            console.Write($"Uploading \"{filename}\" to BinTray as {destinationPath}...");

            using (var client = new HttpClient())
            {
                // A missing "api_url" setting uses the public BinTray API address.
                client.BaseAddress = new Uri(GetOptionalSetting(providerSettings, "api_url") ?? "https://api.bintray.com");
                client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("LandeDex", "3.0"));
                // Basic credentials are "username:apiKey" encoded as ASCII bytes, then Base64.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes($"{username}:{apiKey}")));
                client.Timeout = TimeSpan.FromMinutes(5);

                // upload file
                var uploadUrl = $"/content/{destinationPath}?publish={(publish ? "1" : "0")}&override={(override_Renamed ? "1" : "0")}&explode={(explode ? "1" : "0")}";
                using (var sourceStream = await GetArtifactSourceStream(artifact).ConfigureAwait(true))
                {
                    var content = new StreamContent(sourceStream);
                    // The content type is always application/zip, whatever the file extension.
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                    using (var response = await client.PutAsync(uploadUrl, content, cancellationToken))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            // On failure the body is read as a JSON object, and its "message"
                            // field, if present, is added to the exception text.
                            var error = await response.Content.ReadAsAsync<JObject>();
                            var message = error?.Value<string>("message");
                            if (message != null)
                            {
                                throw new Exception($"Error uploading artifact to BinTray ({(int)response.StatusCode} status): {message}");
                            }
                            throw new Exception($"Error uploading artifact to BinTray ({(int)response.StatusCode} status)");
                        }
                    }
                }
            }

            // Printed on the same line as the earlier Write, once the upload has succeeded.
            console.WriteLine("OK", ConsoleColor.Green);
        }
    }
}
