/*
 * Creates and deletes build worker instances in one Compute Engine zone through its REST API.
 * Configure must be called first: it stores the cloud id used in trace messages and the settings
 * every call reads. Each create or delete gets a fresh HttpClient with a newly requested access
 * token and sends one request. It then waits on the returned zone operation until it is done, so a
 * call returns only after the instance exists or is gone.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using JWT.Algorithms;
using Newtonsoft.Json.Linq;

namespace Landedex.Services
{
    /// <summary>
    /// Build worker machines of a GCE cloud through the Compute Engine REST API: an instance whose
    /// boot disk is made from the image and whose metadata items landedexUrl and workerId are what
    /// the build agent in GCE mode reads. The service account's token comes from a JWT signed with
    /// its P12 key. LANDEDEX_GCE_TOKEN_URL and LANDEDEX_GCE_API_URL point the calls at other
    /// addresses.
    /// </summary>
    public class GoogleComputeEngineService : IGoogleComputeEngineService
    {
        /// <summary>
        /// Attempts are counted through DeleteVirtualMachine's attempt argument, so a first call
        /// with attempt 1 makes at most three tries.
        /// </summary>
        const int MAX_DELETION_ATTEMPTS = 3;
        private ISystemSettingsService systemSettings;
        private int buildCloudId;
        private BuildCloudGceSettings gceSettings;

        public GoogleComputeEngineService(ISystemSettingsService systemSettings)
        {
            this.systemSettings = systemSettings;
        }

        public void Configure(int buildCloudId, BuildCloudGceSettings gceSettings)
        {
            this.buildCloudId = buildCloudId;
            this.gceSettings = gceSettings;
        }

        public async Task CreateVirtualMachine(string vmName, string workerId, string imageName, string customVmSize, CancellationToken cancellationToken)
        {
            Trace.TraceInformation("GoogleComputeEngineService.CreateVirtualMachine [{0}]: vmName={1}, workerId={2}, image={3}, size={4}", buildCloudId, vmName, workerId, imageName, customVmSize);
            try
            {
                // An image name missing from the settings makes First throw; like any other
                // failure in this block, it is logged and rethrown to the caller.
                var image = gceSettings.Images.First(i => i.Name.Equals(imageName, StringComparison.OrdinalIgnoreCase));
                var vmConfig = gceSettings.VmConfiguration;
                var url = systemSettings.GetGeneralSettings().ApplicationUrl;
                // A source containing "/snapshots/" builds the boot disk from a snapshot, and any
                // other source builds it from an image.
                var disk = new JObject { [image.SnapshotOrImage.Contains("/snapshots/") ? "sourceSnapshot" : "sourceImage"] = image.SnapshotOrImage };
                // Without a positive size, no diskSizeGb is sent and the disk size is left to its
                // source.
                if (image.SizeGB > 0)
                {
                    disk["diskSizeGb"] = image.SizeGB.ToString();
                }
                var networkInterface = new JObject { ["network"] = "global/networks/" + gceSettings.Networking.NetworkName };
                if (gceSettings.Networking.AssignExternalIP)
                {
                    // The one-to-one NAT access config gives the instance an external IP; it is
                    // left out otherwise.
                    networkInterface["accessConfigs"] = new JArray(new JObject { ["type"] = "ONE_TO_ONE_NAT", ["name"] = "External NAT" });
                }
                var instance = new JObject
                {
                    ["name"] = vmName,
                    ["machineType"] = $"zones/{vmConfig.ZoneName}/machineTypes/{customVmSize ?? vmConfig.SizeName}",
                    ["disks"] = new JArray(new JObject { ["boot"] = true, ["autoDelete"] = true, ["initializeParams"] = disk }),
                    ["networkInterfaces"] = new JArray(networkInterface),
                    ["tags"] = new JObject { ["items"] = new JArray((vmConfig.Tags ?? "").Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries)) },
                    ["metadata"] = new JObject { ["items"] = new JArray(new JObject { ["key"] = "landedexUrl", ["value"] = url }, new JObject { ["key"] = "workerId", ["value"] = workerId }) }
                };
                using (var client = await CreateClient())
                {
                    await Send(client, HttpMethod.Post, "instances", instance, cancellationToken);
                    Trace.TraceInformation("GoogleComputeEngineService [{0}]: {1} created", buildCloudId, vmName);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("GoogleComputeEngineService [{0}]: error creating {1}: {2}", buildCloudId, vmName, ex.Message);
                throw;
            }
        }

        public async Task DeleteVirtualMachine(string vmName, int attempt)
        {
            Trace.TraceInformation("GoogleComputeEngineService.DeleteVirtualMachine [{0}]: vmName={1}, attempt={2}", buildCloudId, vmName, attempt);
            try
            {
                using (var client = await CreateClient())
                {
                    // No cancellation token is passed, so a delete cannot be cancelled once it has
                    // started.
                    await Send(client, HttpMethod.Delete, "instances/" + vmName, null, default);
                }
            }
            catch (HttpRequestException ex) when (attempt < MAX_DELETION_ATTEMPTS)
            {
                // Only HTTP failures are retried, including an operation that finished with an
                // error, after a five-second pause and with the attempt number raised. Once the
                // last attempt is reached, the filter no longer matches and the exception reaches
                // the caller.
                Trace.TraceWarning("GoogleComputeEngineService [{0}]: error deleting {1}: {2}", buildCloudId, vmName, ex.Message);
                await Task.Delay(TimeSpan.FromSeconds(5));
                await DeleteVirtualMachine(vmName, attempt + 1);
            }
        }

        /// <summary>
        /// A client on the cloud's project and zone with a token of its service account: the JWT
        /// is signed with the key of the P12 certificate (password "notasecret", as Google issues
        /// it).
        /// </summary>
        private async Task<HttpClient> CreateClient()
        {
            var account = gceSettings.GoogleAccount;
            var tokenUrl = EnvironmentUtility.GetTweakEnvironmentVariable("LANDEDEX_GCE_TOKEN_URL", "https://oauth2.googleapis.com/token");
            var api = EnvironmentUtility.GetTweakEnvironmentVariable("LANDEDEX_GCE_API_URL", "https://compute.googleapis.com/compute/v1/").TrimEnd('/');
            // The base address ends in a slash so that relative paths such as "instances" and
            // "operations/..." resolve under the project and zone.
            var client = new HttpClient { BaseAddress = new Uri($"{api}/projects/{account.ProjectName}/zones/{gceSettings.VmConfiguration.ZoneName}/") };
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The assertion's audience is the token URL it is posted to, and it is valid for one
            // hour from now.
            var claims = new Dictionary<string, object> { ["iss"] = account.ServiceAccountEmail, ["scope"] = "https://www.googleapis.com/auth/compute", ["aud"] = tokenUrl, ["iat"] = now, ["exp"] = now + 3600 };
            string assertion;
            using (var certificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(account.ServiceAccountCertificateBase64), "notasecret"))
            {
                var encoder = new JWT.JwtEncoder(new RS256Algorithm(certificate), new JWT.Serializers.JsonNetSerializer(), new JWT.JwtBase64UrlEncoder());
                // No key is passed because the RS256 algorithm already holds the certificate's
                // private key.
                assertion = encoder.Encode(claims, (string)null);
            }
            // The token URL is absolute, so the client's base address plays no part in this post.
            using (var response = await client.PostAsync(tokenUrl, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "urn:ietf:params:oauth:grant-type:jwt-bearer",
                ["assertion"] = assertion
            })))
            {
                await response.EnsureSuccessfulResponse();
                var token = JObject.Parse(await response.Content.ReadAsStringAsync());
                // The caller owns and disposes the returned client, which carries the bearer token
                // on every later request.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)token["access_token"]);
            }
            return client;
        }

        /// <summary>
        /// Sends one call on the zone and waits until its operation is done; an instance to delete
        /// that is not found is already gone.
        /// </summary>
        private static async Task Send(HttpClient client, HttpMethod method, string path, JObject body, CancellationToken cancellationToken)
        {
            using (var request = new HttpRequestMessage(method, path))
            {
                if (body != null)
                {
                    request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
                }
                using (var response = await client.SendAsync(request, cancellationToken))
                {
                    if (method == HttpMethod.Delete && response.StatusCode == HttpStatusCode.NotFound)
                    {
                        return;
                    }
                    await response.EnsureSuccessfulResponse();
                    var operation = JObject.Parse(await response.Content.ReadAsStringAsync());
                    // Each wait call returns the operation with its current status, so the loop
                    // posts again until the status is DONE. The operation name resolves under the
                    // same zone as the request.
                    while ((string)operation["status"] != "DONE")
                    {
                        using (var wait = await client.PostAsync($"operations/{operation["name"]}/wait", null, cancellationToken))
                        {
                            await wait.EnsureSuccessfulResponse();
                            operation = JObject.Parse(await wait.Content.ReadAsStringAsync());
                        }
                    }
                    // An operation can finish with an error even though the request itself
                    // succeeded. That error is raised as HttpRequestException, the type
                    // DeleteVirtualMachine retries.
                    if (operation["error"] != null)
                    {
                        throw new HttpRequestException($"{method} {path}: {operation["error"]}");
                    }
                }
            }
        }
    }
}
