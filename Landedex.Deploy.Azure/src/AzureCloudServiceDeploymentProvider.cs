/*
 * Deploys an Azure Cloud Service package. Deploy picks the package artifact and a matching .cscfg
 * configuration, then DeployCloudService reads the provider settings, fills configuration values
 * from environment variables, uploads the package to blob storage, and creates or upgrades the
 * deployment in a slot through the Service Management REST API. Deploy stores the console, context
 * and settings in fields that the later methods read, so it must run first; GetClient also takes
 * its client certificate from those settings. Create, upgrade and delete requests return a request
 * id, which WaitForCompletion polls until the operation succeeds or fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Landedex.Deploy.Azure.Models;
using Landedex.Deploy;
using Landedex.Utilities;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;

namespace Landedex.Deploy.Azure
{
    public class AzureCloudServiceDeploymentProvider : DeploymentProviderBase, IDeploymentProvider
    {
        private const string DefaultContainerName = "packages";

        private const string LANDEDEX_ACS_DEPLOYMENT_UPGRADE_MODE = "LANDEDEX_ACS_DEPLOYMENT_UPGRADE_MODE";

        /// <summary>
        /// Computed on every access, so a change to the override variable takes effect on the next
        /// request; the public management endpoint is passed as the fallback value.
        /// </summary>
        private static string ManagementUrl => EnvironmentUtility.GetTweakEnvironmentVariable("LANDEDEX_AZURE_MANAGEMENT_URL", "https://management.core.windows.net");

        /// <summary>
        /// Set by Deploy and read by DeployCloudService, GetClient and the helpers, which therefore
        /// depend on Deploy having run first.
        /// </summary>
        private IDeploymentConsole console;
        private IDeploymentContext context;
        private IDictionary<string, string> providerSettings;
        

		public async Task Deploy(IDeploymentConsole console, IDeploymentContext context, IDictionary<string, string> providerSettings, CancellationToken cancellationToken)
        {
            this.console = console;
            this.context = context;
            this.providerSettings = providerSettings;

            console.WriteLine("Deploying to Windows Azure Cloud Service");

            // When the setting is absent this stays null and is passed to FilterArtifacts as it
            // is.
            string artifactPath = providerSettings.ContainsKey("artifact") ? providerSettings["artifact"] : null;

            string targetProfile = providerSettings.ContainsKey("target_profile") ? providerSettings["target_profile"] : null;

            // find main application package
            DeployableArtifact artifact = FilterArtifacts(context.Artifacts, artifactPath)
                .FirstOrDefault(a => a.Type == ArtifactType.AzureCloudService);

            // Without a package artifact nothing is looked up or uploaded, and the else branch
            // throws.
            if (artifact != null)
            {
                // find source configuration
                DeployableArtifact configArtifact = FilterArtifacts(context.Artifacts, targetProfile)
                    .FirstOrDefault(a => a.Type == ArtifactType.AzureCloudServiceConfig);

                // If FilterArtifacts found no configuration, the name is derived from the package:
                // for "MyApp.cspkg" with target profile "Cloud" the search is for
                // "MyApp.Cloud.cscfg", and without a profile it is for "MyApp.cscfg".
                if (configArtifact == null)
                {
                    string targetedFileName = Path.GetFileNameWithoutExtension(artifact.FileName);
                    // With a profile there is no fallback to the default "MyApp.cscfg"; a missing
                    // profile configuration is an error rather than a silent default.
                    if (!string.IsNullOrEmpty(targetProfile))
                    {
                        // Find the configuration for the current target
                        string configFileName = $"{targetedFileName}.{targetProfile}.cscfg";

                        // find configuration
                        configArtifact = context.Artifacts
                            .FirstOrDefault(a => a.Type == ArtifactType.AzureCloudServiceConfig &&
                                                a.FileName.EndsWith(configFileName, StringComparison.OrdinalIgnoreCase));

                        if (configArtifact == null)
                        {
                            throw new InvalidOperationException($"Azure Cloud Service configuration for \"{targetProfile}\" target profile not found.");
                        }
                    }
                    else
                    {
                        // get default configuration
                        string configFileName = $"{targetedFileName}.cscfg";

                        // find configuration
                        configArtifact = context.Artifacts
                            .FirstOrDefault(a => a.Type == ArtifactType.AzureCloudServiceConfig &&
                                                a.FileName.EndsWith(configFileName, StringComparison.OrdinalIgnoreCase));

                        if (configArtifact == null)
                        {
                            throw new InvalidOperationException("Azure Cloud Service configuration artifact not found.");
                        }
                    }
                }

                // Both artifacts are known to be non-null here, since each missing case has
                // already thrown.
                await DeployCloudService(configArtifact, artifact, cancellationToken);
            }
            else
            {
                throw new InvalidOperationException("Azure Cloud Service package artifact was not found.");
            }
        }

        /// <summary>
        /// Reads settings, fetches the current state of the service, uploads the package, then
        /// either deletes and recreates, upgrades, or creates the deployment in the chosen slot.
        /// Each step writes its progress to the console.
        /// </summary>
        private async Task DeployCloudService(DeployableArtifact configArtifact, DeployableArtifact packageArtifact, CancellationToken cancellationToken)
        {
            // get required provider settings
            string subscriptionId = GetMandatorySetting(providerSettings, "subscription_id");

            string accountName = GetMandatorySetting(providerSettings, "storage_account_name");

            string accountAccessKey = GetMandatorySetting(providerSettings, "storage_access_key");

            string storageContainerName = GetOptionalSetting(providerSettings, "storage_container_name");

            string serviceName = GetMandatorySetting(providerSettings, "service");

            string deploymentLabel = GetOptionalSetting(providerSettings, "deployment_label");

            string roleToUpgrade = GetOptionalSetting(providerSettings, "role_to_upgrade");

            // Only the text "true", in any letter case, enables the flag; "yes", "1" or an empty
            // value all leave it false.
            bool doNotStartDeployment = providerSettings.ContainsKey("do_not_start_deployment") ? "true".Equals(providerSettings["do_not_start_deployment"], StringComparison.OrdinalIgnoreCase) : false;

            // When true, an existing deployment in the slot is deleted and a fresh one is created
            // instead of being upgraded in place.
            bool recreateDeployment = providerSettings.ContainsKey("recreate_deployment") ? "true".Equals(providerSettings["recreate_deployment"], StringComparison.OrdinalIgnoreCase) : false;

            // retry options
            int retryAttempts = 0;
            // A missing, unparsable, zero or negative value ends up as 2, because TryParse writes
            // 0 on failure and the check below replaces it.
            if (providerSettings.ContainsKey("retry_attempts"))
            {
                Int32.TryParse(providerSettings["retry_attempts"], out retryAttempts);
            }
            if (retryAttempts <= 0)
            {
                retryAttempts = 2;
            }

            // Falls back to 30 under the same rule, so "abc" or "-5" both become 30.
            int retryInterval = 0;
            if (providerSettings.ContainsKey("retry_interval"))
            {
                Int32.TryParse(providerSettings["retry_interval"], out retryInterval);
            }
            if (retryInterval <= 0)
            {
                retryInterval = 30;
            }

            if (String.IsNullOrEmpty(deploymentLabel))
            {
                // An empty label is replaced by the build version, so the deployment label
                // defaults to something like "1.4.2".
                deploymentLabel = context.BuildVersion;
            }

            DeploymentSlot deploymentSlot = DeploymentSlot.Production;
            // Parsing ignores case, so "staging" and "STAGING" are both accepted; any name that
            // does not parse throws before anything is uploaded.
            if (providerSettings.ContainsKey("slot"))
            {
                if (!Enum.TryParse<DeploymentSlot>(providerSettings["slot"], true, out deploymentSlot))
                {
                    throw new ArgumentException("Deployment slot must be Staging or Production.");
                }
            }

            // set defaults
            if (String.IsNullOrEmpty(storageContainerName))
            {
                storageContainerName = DefaultContainerName;
            }

            console.WriteLine($"Deploying Azure Cloud Service package \"{packageArtifact.FileName}\" to service {serviceName}");

            // Stays null until the configuration download succeeds, so the finally block receives
            // null when an earlier step throws.
            string tempPath = null;
            try
            {
                // get service details
                console.Write("Getting hosted service details...");

                // The result also lists the deployments found in the production and staging slots,
                // which decide below between delete, upgrade and create.
                HostedService service = await GetHostedService(subscriptionId, serviceName, cancellationToken);

                console.WriteLine("OK", ConsoleColor.Green);

                // get the config file
                var configArtifactDownloadResults = await DownloadArtifactToTempFile(console, context, configArtifact);

                string configuration = File.ReadAllText(configArtifactDownloadResults.LocalPath);

                // Values are replaced in memory only; the downloaded file keeps its original
                // content.
                configuration = ReplaceConfigurationVariables(configuration, context.EnvironmentVariables);

                // store the temp directory to delete later
                tempPath = configArtifactDownloadResults.TempDirectory;

                // upload package to blob storage
                CloudStorageAccount account = new CloudStorageAccount(new StorageCredentials(accountName, accountAccessKey), new Uri(string.Format(EnvironmentUtility.GetTweakEnvironmentVariable("LANDEDEX_AZURE_BLOB_ENDPOINT", "https://{0}.blob.core.windows.net"), accountName)), null, null, null);

                CloudBlobClient blobClient = account.CreateCloudBlobClient();

                CloudBlobContainer container = blobClient.GetContainerReference(storageContainerName);

                // Creates the container on first use, so a fresh storage account needs no setup.
                await container.CreateIfNotExistsAsync();

                // For project slug "web", build "1.2.3" and file "App.cspkg" the blob is
                // "web/1.2.3/App.cspkg", so builds and projects do not overwrite each other.
                var blobName = string.Format("{0}/{1}/{2}", context.ProjectSlug, context.BuildVersion, packageArtifact.FileName);

                console.Write($"Uploading package \"{packageArtifact.FileName}\" to Azure Blob storage \"{accountName}\" as \"{storageContainerName}/{blobName}\"...");

                CloudBlockBlob blob = container.GetBlockBlobReference(blobName);

                // The source stream is disposed as soon as the upload finishes, before any
                // management call is made.
                using (Stream sourceStream = await GetArtifactSourceStream(packageArtifact))
                {
                    await blob.UploadFromStreamAsync(sourceStream, null, null, null, cancellationToken);
                }

                console.WriteLine("OK", ConsoleColor.Green);

                // After a delete, this condition and the one below cannot both hold, so control
                // falls into the create branch even though service.Deployments still lists the
                // removed deployment.
                if (recreateDeployment && service.Deployments.Any(d => d.DeploymentSlot == deploymentSlot))
                {
                    console.Write($"Deleting existing deployment in {deploymentSlot} slot...");

                    await DeleteDeployment(subscriptionId, serviceName, deploymentSlot, cancellationToken);

                    console.WriteLine("OK", ConsoleColor.Green);
                }

                if (!recreateDeployment && service.Deployments.Any(d => d.DeploymentSlot == deploymentSlot))
                {
                    console.Write($"Upgrading existing deployment in {deploymentSlot} slot...");

                    // A process-level variable takes precedence; only when it is blank is the
                    // build context's variable read, with "Auto" as the final default.
                    var upgradeModeEnvValue = EnvironmentUtility.GetTweakEnvironmentVariable(LANDEDEX_ACS_DEPLOYMENT_UPGRADE_MODE, "");
                    if (string.IsNullOrWhiteSpace(upgradeModeEnvValue))
                    {
                        upgradeModeEnvValue = GetContextEnvironmentVariable(context, LANDEDEX_ACS_DEPLOYMENT_UPGRADE_MODE, "Auto");
                    }
                    DeploymentUpgradeMode deploymentUpgradeMode;
                    Enum.TryParse(upgradeModeEnvValue, true, out deploymentUpgradeMode);
                    // Parsing failures or any other enum value are forced to Auto, so only the
                    // three supported modes reach the request.
                    if (deploymentUpgradeMode != DeploymentUpgradeMode.Auto
                        && deploymentUpgradeMode != DeploymentUpgradeMode.Manual
                        && deploymentUpgradeMode != DeploymentUpgradeMode.Simultaneous)
                    {
                        deploymentUpgradeMode = DeploymentUpgradeMode.Auto;
                    }

                    await UpgradeDeployment(subscriptionId, serviceName, deploymentSlot,
                        new DeploymentUpgradeParameters
                        {
                            PackageUrl = blob.Uri.ToString(),
                            Configuration = configuration,
                            Label = deploymentLabel,
                            Mode = deploymentUpgradeMode,
                            Force = true,
                            RoleToUpgrade = roleToUpgrade
                        }, cancellationToken);
                }
                else
                {
                    console.Write($"Creating new deployment in {deploymentSlot} slot...");

                    await CreateDeployment(subscriptionId, serviceName, deploymentSlot,
                        new DeploymentCreateParameters
                        {
                            PackageUrl = blob.Uri.ToString(),
                            Configuration = configuration,
                            Label = deploymentLabel,
                            Name = Guid.NewGuid().ToString("N"),
                            StartDeployment = !doNotStartDeployment
                        }, cancellationToken);
                }

                console.WriteLine("OK", ConsoleColor.Green);

                // remove package blob
                await blob.DeleteAsync();
            }
            finally
            {
                // Runs on success and failure alike, removing the directory that holds the
                // downloaded configuration.
                DeleteTempPath(tempPath);
            }
        }

        /// <summary>
        /// For every Role, each Setting value is replaced from the variables, with the
        /// role-qualified key taking precedence: for role "WebRole" and setting "Conn", a variable
        /// "WebRole.Conn" wins over a plain "Conn", and a setting with neither keeps its value.
        /// Every Role needs a ConfigurationSettings child, and each Setting needs name and value
        /// attributes, or a NullReferenceException is thrown.
        /// </summary>
        private string ReplaceConfigurationVariables(string configuration, IDictionary<string, string> variables)
        {
            XDocument configXml = XDocument.Parse(configuration);

            foreach (var roleElement in configXml.Document.Root.Elements(GetName("Role")))
            {
                string role = roleElement.Attribute("name").Value;

                foreach (var setting in roleElement.Element(GetName("ConfigurationSettings")).Elements(GetName("Setting")))
                {
                    string name = setting.Attribute("name").Value;
                    string fullName = role + "." + name;

                    if (variables.ContainsKey(fullName))
                    {
                        setting.Attribute("value").Value = variables[fullName];
                    }
                    else if (variables.ContainsKey(name))
                    {
                        setting.Attribute("value").Value = variables[name];
                    }
                }
            }

            var result = new StringWriter();
            // Saving to a StringWriter gives back the whole document as text, including any
            // settings that were left unchanged.
            configXml.Save(result);

            return result.ToString();
        }

        private static XName GetName(string name)
        {
            // Elements are matched only in the service configuration namespace, so a file using
            // another namespace yields no roles and is returned without changes.
            return XName.Get(name, "http://schemas.microsoft.com/ServiceHosting/2008/10/ServiceConfiguration");
        }

        /// <summary>
        /// The service is read first, and a 404 is reported as "not found or access denied"; its
        /// Deployments list is then rebuilt from two more requests, production first and then
        /// staging, leaving out empty slots.
        /// </summary>
        public async Task<HostedService> GetHostedService(string subscriptionId, string serviceName, CancellationToken cancellationToken)
        {
            HostedService hostedService;

            // get hosted service
            using (HttpClient client = GetClient())
            {
                using (HttpResponseMessage result = await client.GetAsync($"{ManagementUrl}/{subscriptionId}/services/hostedservices/{serviceName}", cancellationToken))
                {
                    if (result.StatusCode == HttpStatusCode.NotFound)
                    {
                        throw new Exception("Azure Cloud Service '" + serviceName + "' not found or access denied.");
                    }

                    result.EnsureSuccessStatusCode();

                    hostedService = XmlUtility.DeserializeObject<HostedService>(await result.Content.ReadAsStringAsync());
                    hostedService.Deployments = new List<HostedServiceDeployment>();
                }
            }

            // check for production and staging deployments
            HostedServiceDeployment deployment = await GetDeployment(subscriptionId, serviceName, DeploymentSlot.Production, cancellationToken);

            if (deployment != null)
            {
                hostedService.Deployments.Add(deployment);
            }

            HostedServiceDeployment stagingDeployment = await GetDeployment(subscriptionId, serviceName, DeploymentSlot.Staging, cancellationToken);

            if (stagingDeployment != null)
            {
                hostedService.Deployments.Add(stagingDeployment);
            }

            return hostedService;
        }

        private Task CreateDeployment(string subscriptionId, string serviceName, DeploymentSlot slot, DeploymentCreateParameters parameters,
            CancellationToken cancellationToken)
        {
            // A new object is built so the caller's label and configuration stay plain text; both
            // are sent as Base64 of their UTF-8 bytes, so the label "1.0" becomes "MS4w".
            var encodedParameters = new DeploymentCreateParameters
            {
                Name = parameters.Name,
                PackageUrl = parameters.PackageUrl,
                Label = Convert.ToBase64String(Encoding.UTF8.GetBytes(parameters.Label)),
                Configuration = Convert.ToBase64String(Encoding.UTF8.GetBytes(parameters.Configuration)),
                StartDeployment = parameters.StartDeployment
            };

            return ModifyDeployment(subscriptionId, serviceName, false, slot, encodedParameters, cancellationToken);
        }

        private Task UpgradeDeployment(string subscriptionId, string serviceName, DeploymentSlot slot, DeploymentUpgradeParameters parameters,
            CancellationToken cancellationToken)
        {
            // Uses the same encoding as CreateDeployment and also carries over the upgrade mode,
            // Force and the optional role name.
            var encodedParameters = new DeploymentUpgradeParameters
            {
                Mode = parameters.Mode,
                PackageUrl = parameters.PackageUrl,
                Label = Convert.ToBase64String(Encoding.UTF8.GetBytes(parameters.Label)),
                Configuration = Convert.ToBase64String(Encoding.UTF8.GetBytes(parameters.Configuration)),
                RoleToUpgrade = parameters.RoleToUpgrade,
                Force = parameters.Force
            };

            return ModifyDeployment(subscriptionId, serviceName, true, slot, encodedParameters, cancellationToken);
        }

        /// <summary>
        /// Serializes the parameters into the Azure management XML namespace and posts them to the
        /// slot URL. An upgrade appends "/?comp=upgrade", so a Staging upgrade posts to
        /// ".../deploymentslots/Staging/?comp=upgrade". It then waits, using the returned request
        /// id, until the asynchronous operation finishes.
        /// </summary>
        private async Task ModifyDeployment(string subscriptionId, string serviceName, bool upgrade, DeploymentSlot slot, object parameters,
            CancellationToken cancellationToken)
        {
            using (HttpClient client = GetClient())
            {
                // The Expect: 100-continue header lets the server reject the request before the
                // body, which holds the whole Base64 configuration, is sent.
                client.DefaultRequestHeaders.ExpectContinue = true;

                var data = XmlUtility.SerializeObject(parameters, new Dictionary<string, string> { { "", "http://schemas.microsoft.com/windowsazure" } });

                string comp = upgrade ? "/?comp=upgrade" : "";

                string url = $"{ManagementUrl}/{subscriptionId}/services/hostedservices/{serviceName}/deploymentslots/{slot}{comp}";

                string msRequestId = null;

                var content = new StringContent(data);

                content.Headers.ContentType = new MediaTypeHeaderValue("application/xml");

                try
                {
                    // start operation
                    using (HttpResponseMessage response = await client.PostAsync(url, content, cancellationToken))
                    {
                        // The error body is read as a CloudOperationError, and only its message is
                        // raised.
                        if (!response.IsSuccessStatusCode)
                        {
                            throw new Exception(XmlUtility.DeserializeObject<CloudOperationError>(await response.Content.ReadAsStringAsync()).Message);
                        }

                        // The request id is the handle for polling; a success response without
                        // this header makes First throw, and the error is wrapped below.
                        msRequestId = response.Headers.GetValues("x-ms-request-id").First();
                    }
                }
                catch (Exception exception)
                {
                    // Errors thrown inside the try, including the one built just above, get this
                    // prefix; failures while polling are wrapped separately by WaitForCompletion.
                    throw new Exception("Error while sending hosted service deployment request: " + exception.Message, exception);
                }

                // wait for operation to finish
                await WaitForCompletion(client, subscriptionId, msRequestId);
            }
        }

        private async Task DeleteDeployment(string subscriptionId, string serviceName, DeploymentSlot slot, CancellationToken cancellationToken)
        {
            using (HttpClient client = GetClient())
            {
                string msRequestId = null;
                // Targets the slot itself with comp=media and, like create and upgrade, returns a
                // request id that is then polled.
                using (HttpResponseMessage response = await client.DeleteAsync($"{ManagementUrl}/{subscriptionId}/services/hostedservices/{serviceName}/deploymentslots/{slot}?comp=media", cancellationToken))
                {
                    response.EnsureSuccessStatusCode();
                    msRequestId = response.Headers.GetValues("x-ms-request-id").First();
                }

                await WaitForCompletion(client, subscriptionId, msRequestId);
            }
        }

        /// <summary>
        /// Polls the operation status every 10 seconds with the same client: Failed throws the
        /// operation's error message, Succeeded returns, and any other status waits and polls
        /// again, with no limit on how many polls are made.
        /// </summary>
        private async Task WaitForCompletion(HttpClient client, string subscriptionId, string msRequestId)
        {
            CloudOperation operation;
            while (true)
            {
                HttpResponseMessage response = null;
                try
                {
                    response = await client.GetAsync($"{ManagementUrl}/{subscriptionId}/operations/{msRequestId}");
                    response.EnsureSuccessStatusCode();
                    operation = XmlUtility.DeserializeObject<CloudOperation>(await response.Content.ReadAsStringAsync());
                }
                catch (Exception exception)
                {
                    throw new Exception("Error while waiting for operation to complete: " + exception.Message, exception);
                }
                finally
                {
                    // Each poll's response is disposed before the status is checked or the delay
                    // starts, so only one response is held at a time.
                    if (response != null)
                    {
                        response.Dispose();
                        response = null;
                    }
                }

                if (operation.Status == CloudOperationStatus.Failed)
                {
                    throw new Exception(operation.Error.Message);
                }

                if (operation.Status == CloudOperationStatus.Succeeded)
                {
                    break;
                }

                await Task.Delay(TimeSpan.FromSeconds(10));
            }
        }

        /// <summary>
        /// A 404 means the slot is empty and returns null; any other failure status throws through
        /// EnsureSuccessStatusCode.
        /// </summary>
        private async Task<HostedServiceDeployment> GetDeployment(string subscriptionId, string serviceName, DeploymentSlot slot,
            CancellationToken cancellationToken)
        {
            using (HttpClient client = GetClient())
            {
                using (HttpResponseMessage result = await client.GetAsync($"{ManagementUrl}/{subscriptionId}/services/hostedservices/{serviceName}/deploymentslots/{slot}", cancellationToken))
                {
                    if (result.StatusCode == HttpStatusCode.NotFound)
                    {
                        return null;
                    }

                    result.EnsureSuccessStatusCode();

                    return XmlUtility.DeserializeObject<HostedServiceDeployment>(await result.Content.ReadAsStringAsync());
                }
            }
        }

        /// <summary>
        /// Each call decodes the Base64 certificate setting again and returns a new client that the
        /// caller must dispose. The client sends the management API version header and a user
        /// agent, and each request times out after 30 seconds.
        /// </summary>
        private HttpClient GetClient()
        {
            var certificateString = GetMandatorySetting(providerSettings, "subscription_certificate");
            var cert = new X509Certificate2(Convert.FromBase64String(certificateString));

            HttpClient client = new HttpClient(new HttpClientHandler { ClientCertificates = { cert } });
            client.DefaultRequestHeaders.Add("x-ms-version", "2014-10-01");
            client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Microsoft.WindowsAzure.Management.Compute.ComputeManagementClient", "6.0.0.0"));
            client.Timeout = TimeSpan.FromSeconds(30);

            return client;
        }
    }
}
