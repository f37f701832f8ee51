/*
 * Sends build and deployment details to a configured URL as a JSON POST. Deploy reads its settings
 * from the provider dictionary, flattens the deployment context into an anonymous object with
 * snake-case names, serializes it, and posts it with an optional Authorization header and a
 * timeout given in minutes. Any failure, including a malformed authorization value, a non-success
 * status or a timeout, is rethrown as one exception that names the URL and keeps the original as
 * the inner exception.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Landedex.Deploy.Webhook
{
    public class WebhookDeploymentProvider : DeploymentProviderBase, IDeploymentProvider
    {
        private IDeploymentContext context;
        private IDictionary<string, string> providerSettings;

        /// <summary>
        /// The settings must contain "url", and the other keys are optional. Progress goes to the
        /// console on one line, ending with OK only after a success status.
        /// </summary>
        public async Task Deploy(IDeploymentConsole console, IDeploymentContext context, IDictionary<string, string> providerSettings, CancellationToken cancellationToken)
        {
            this.context = context;
            this.providerSettings = providerSettings;

            // get required settings
            string url = GetMandatorySetting(providerSettings, "url");

            // get optional settings
            string authorization = providerSettings.ContainsKey("authorization") ? providerSettings["authorization"] : null;
            // Only the value true, in any letter case, turns skip_ssl on; any other value or a
            // missing key leaves it off.
            bool skipSsl = providerSettings.ContainsKey("skip_ssl") ? "true".Equals(providerSettings["skip_ssl"], StringComparison.OrdinalIgnoreCase) : false;

            // default request timeout to 1 minute
            double requestTimeout;
            // The value is in minutes and parsed with current-culture rules, so "2.5" gives a
            // 150-second timeout; a missing or unparsable value falls back to 1.
            if (!double.TryParse(GetOptionalSetting(providerSettings, "request_timeout"), out requestTimeout))
                requestTimeout = 1;

            // normalize all variable names to lower case
            var normalizedEnvVariables = new Dictionary<string, string>();

            foreach (var variableKvp in context.EnvironmentVariables)
            {
                // Keys that differ only by case collapse into one entry, and the one enumerated
                // last wins.
                normalizedEnvVariables[variableKvp.Key.ToLowerInvariant()] = variableKvp.Value;
            }

            var deployment = new
            {
                account_name = context.AccountName,
                project_id = context.ProjectId,
                project_name = context.ProjectName,
                project_slug = context.ProjectSlug,
                build_id = context.BuildId,
                build_number = context.BuildNumber,
                build_version = context.BuildVersion,
                build_job_id = context.BuildJobId,
                job_id = context.JobId,
                repository_name = context.RepositoryName,
                repository_branch = context.RepositoryBranch,
                repository_tag = context.RepositoryTag,
                repository_commit_id = context.RepositoryCommitId,
                repository_commit_author_name = context.RepositoryCommitAuthorName,
                repository_commit_author_email = context.RepositoryCommitAuthorEmail,
                repository_commit_timestamp = context.RepositoryCommitTimestamp.ToString("g"),
                repository_commit_message = context.RepositoryCommitMessage,
                repository_commit_message_extended = context.RepositoryCommitMessageExtended,
                artifacts = context.Artifacts,
                environment_variables = normalizedEnvVariables
            };

            // Null values are left out of the JSON. The camel-case resolver leaves these
            // all-lowercase names unchanged, and enums in artifacts become camel-case strings.
            var deployJsonSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };
            deployJsonSettings.Converters.Add(new StringEnumConverter { NamingStrategy = new CamelCaseNamingStrategy() });

            var deployJson = JsonConvert.SerializeObject(deployment, deployJsonSettings);

            console.Write($"Calling webhook {url}...");

            try
            {
                // skip certificate validation if requested
                HttpClient client = null;
                if (skipSsl)
                {
                    var handler = new HttpClientHandler();
                    handler.ServerCertificateCustomValidationCallback += (message, cert, chain, errors) => true;
                    client = new HttpClient(handler, true);
                }
                else
                {
                    client = new HttpClient();
                }

                // Disposing the client here also disposes the custom handler, since it was created
                // with disposeHandler set to true.
                using (client)
                {
                    client.Timeout = TimeSpan.FromMinutes(requestTimeout);

                    if (!string.IsNullOrEmpty(authorization))
                    {
                        // The value is split at the first space, so "Bearer abc def" gives scheme
                        // "Bearer" and parameter "abc def". A value without a space is rejected,
                        // and the catch below wraps that error.
                        int separatorIndex = authorization.IndexOf(" ");
                        if (separatorIndex == -1)
                            throw new Exception("Authorization header must be in the form \"Scheme parameter\"");

                        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                            authorization.Substring(0, separatorIndex),
                            authorization.Substring(separatorIndex + 1)
                        );
                    }

                    // EnsureSuccessStatusCode throws for any non-2xx response, and the catch below
                    // wraps that error.
                    var payload = new StringContent(deployJson, Encoding.UTF8, "application/json");
                    (await client.PostAsync(url, payload, cancellationToken)).EnsureSuccessStatusCode();
                }

                console.WriteLine("OK", ConsoleColor.Green);
            }
            catch (Exception ex)
            {
                // Cancellation is also reported through this wrapper, not as an
                // OperationCanceledException.
                throw new Exception($"Error calling webhook {url}: {ex.Message}", ex);
            }
        }
    }
}
