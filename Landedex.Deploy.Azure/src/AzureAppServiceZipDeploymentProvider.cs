/*
 * Pushes Zip artifacts to an Azure App Service site through the Kudu zipdeploy endpoint. Deploy
 * stores the console, context and settings in fields, keeps only the Zip artifacts that pass the
 * filter, and uploads them one after another. UploadArtifact works out the target site, slot,
 * async mode and retry limits from those fields, then hands a whole upload attempt to the retry
 * helper. Each attempt builds its own HttpClient through GetClient, posts the artifact as
 * application/zip, and throws on a failure status or an unexpected async status. Deploy has to run
 * first, because the other methods read the fields it sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using Landedex.Utilities;

namespace Landedex.Deploy.Azure
{
    public class AzureAppServiceZipDeploymentProvider : DeploymentProviderBase, IDeploymentProvider
    {
        /// <summary>
        /// Assigned on every Deploy call and read later by UploadArtifact and GetClient in place of
        /// passing them as parameters.
        /// </summary>
        private IDeploymentConsole _console;
        private IDeploymentContext context;
        IDictionary<string, string> providerSettings;

        public async Task Deploy(IDeploymentConsole console, IDeploymentContext context, IDictionary<string, string> providerSettings, CancellationToken cancellationToken)
        {
            _console = console;
            this.context = context;
            this.providerSettings = providerSettings;

            // A missing "artifact" key passes null to FilterArtifacts as the filter.
            var artifactFilter = providerSettings.ContainsKey("artifact") ? providerSettings["artifact"] : null;
            // Deferred query: Count() and the foreach each enumerate it, so the filtering runs
            // twice.
            var artifacts = FilterArtifacts(context.Artifacts, artifactFilter).Where(a => a.Type == ArtifactType.Zip);
            // An empty result only prints a warning, and Deploy returns normally with nothing
            // uploaded.
            if (artifacts.Count() == 0)
            {
                console.WriteLine("No Zip artifacts were found. Only Zip artifacts can be published as Azure App Service Zip Push Deploy. Make sure you have specified correct artifacts filter.\nIf you are using Landedex Web Application packaging, please ensure that you selected 'Package Web Applications for XCopy deployment' ('publish_wap_xcopy: true' in YAML).", ConsoleColor.Yellow);
            }

            foreach (var artifact in artifacts)
            {
                // Awaited in turn, so artifacts upload sequentially and a failure that escapes the
                // retry helper stops the remaining ones.
                await UploadArtifact(artifact, cancellationToken);
            }
        }

        private async Task UploadArtifact(DeployableArtifact artifact, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var website = GetMandatorySetting(providerSettings, "website");
            var slotName = GetOptionalSetting(providerSettings, "slot");
            // With slot "staging", website "app" becomes "app-staging", which GetClient turns into
            // the app-staging.scm host; "App-Staging" already ends with the suffix, ignoring case,
            // and is left unchanged.
            if (!String.IsNullOrEmpty(slotName))
            {
                var postfix = "-" + slotName;
                if (!website.EndsWith(postfix, StringComparison.InvariantCultureIgnoreCase))
                {
                    website = website + "-" + slotName;
                }
            }

            var asyncDeploy = false;
            // TryParse writes false when the setting is missing or unparsable, so async mode needs
            // a value that parses as true, in any letter case.
            Boolean.TryParse(GetOptionalSetting(providerSettings, "async_deploy"), out asyncDeploy);
            // Relative to the client's .../api/ base address; in async mode the code later
            // requires a 202 Accepted response.
            var uploadUrl = asyncDeploy ? "zipdeploy?isAsync=true" : "zipdeploy";

            var fileName = Path.GetFileName(artifact.FileName);

            var retryAttempts = 0;
            // An unparsable value also makes TryParse write 0, which means a single attempt with
            // no retries.
            if (providerSettings.ContainsKey("retry_attempts"))
                int.TryParse(providerSettings["retry_attempts"], out retryAttempts);

            var retryInterval = 1000;
            // An unparsable value makes TryParse write 0 rather than keep the 1000 ms default;
            // only the upper bound is capped below.
            if (providerSettings.ContainsKey("retry_interval"))
                int.TryParse(providerSettings["retry_interval"], out retryInterval);
            // In case someone passes in a bizzarely large value, cap it
            if (retryAttempts > 5)
                retryAttempts = 5;
            // 30 second max retry interval
            if (retryInterval > 30000)
                retryInterval = 30000;

            // Written without a newline; the "OK" at the end of a successful attempt completes
            // this line.
            _console.Write($"Deploying \"{fileName}\" to \"{website}\" site...");

            // Everything inside the lambda counts as one attempt, and any exception thrown in it
            // is what the helper sees along with the capped attempt count and interval.
            await ActionHelpers.RetryActionAsync(async () =>
            {
                // Checked again on every attempt, so a cancellation between retries stops the loop
                // before a new request is sent.
                cancellationToken.ThrowIfCancellationRequested();

                // A new client per attempt re-reads the credentials and is disposed when the
                // attempt ends.
                using (var client = GetClient(website))
                {
                    // The artifact stream is reopened on each attempt, because a stream already
                    // consumed by a failed POST cannot be sent again.
                    using (var sourceStream = await GetArtifactSourceStream(artifact))
                    {
                        var content = new StreamContent(sourceStream);
                        content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                        content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
                        {
                            FileName = fileName
                        };

                        // Besides the token, the client's five-minute Timeout bounds each attempt.
                        using (var response = await client.PostAsync(uploadUrl, content, cancellationToken))
                        {
                            if (!response.IsSuccessStatusCode)
                            {
                                // The body is read so that Kudu's error text ends up in the
                                // exception message.
                                var serverError = await response.Content.ReadAsStringAsync();

                                // A slot deploy rejected with 403 while the username starts with
                                // "$" gets the message that points to Deployment credentials;
                                // every other failure gets the generic message.
                                if (!String.IsNullOrEmpty(slotName) && response.StatusCode == HttpStatusCode.Forbidden && GetMandatorySetting(providerSettings, "username").StartsWith("$"))
                                {
                                    // Provide readable error
                                    throw new Exception($"\n\nError performing Zip Push Deploy ({(int) response.StatusCode} status). With deployment slots, please use Deployment credentials instead of credentials from the publishing profile.\nServer response details:\n\n{serverError}");
                                }
                                else
                                {
                                    throw new Exception($"Error performing Zip Push Deploy ({(int) response.StatusCode} status): {serverError}");
                                }
                            }

                            // In sync mode any success code is enough; async mode needs exactly
                            // 202, so a 200 throws here and the attempt counts as failed.
                            if (asyncDeploy)
                            {
                                if (response.StatusCode == HttpStatusCode.Accepted)
                                {
                                    // Location, when present, is printed as the address for
                                    // following the async deployment.
                                    if (response.Headers.Location != null && !string.IsNullOrWhiteSpace(response.Headers.Location.AbsoluteUri))
                                        _console.WriteLine(
                                            $"Async deployment has been started. URL to query for realtime deployment status: {response.Headers.Location.AbsoluteUri}");
                                    else
                                        _console.WriteLine(
                                            "Async deployment has been started, but URL to query for realtime deployment status was not returned.",
                                            ConsoleColor.Yellow);
                                }
                                else
                                {
                                    throw new Exception(
                                        $"Async deployment has been requested, but App Service Kudu API response code is not expected. Expected: {(int) HttpStatusCode.Accepted}, actual: {(int) response.StatusCode}");
                                }
                            }
                        }
                    }
                }

                _console.WriteLine("OK", ConsoleColor.Green);
            }, retryAttempts, retryInterval);
        }

        private HttpClient GetClient(string website)
        {
            // Missing credentials make GetMandatorySetting fail inside the retry action, on each
            // attempt.
            var username = GetMandatorySetting(providerSettings, "username");
            var password = GetMandatorySetting(providerSettings, "password");
            var appServiceEnvironmentName = GetOptionalSetting(providerSettings, "appservice_environment_name");

            return new HttpClient()
            {
                BaseAddress = string.IsNullOrEmpty(appServiceEnvironmentName)
                    ? new Uri($"https://{website}.scm.azurewebsites.net/api/")
                    : new Uri(
                        $"https://{website}.scm.{appServiceEnvironmentName}.p.azurewebsites.net/api/"),
                DefaultRequestHeaders =
                {
                    UserAgent = {new ProductInfoHeaderValue("Landedex", "3.0")},
                    Accept = {new MediaTypeWithQualityHeaderValue("application/json")},
                    Authorization =
                        new AuthenticationHeaderValue("Basic",
                        Convert.ToBase64String(
                            Encoding.ASCII.GetBytes($"{username}:{password}")))
                },
                Timeout = TimeSpan.FromMinutes(5)
            };
        }
    }
}
