/*
 * Creates and removes build worker VMs in Azure over the Resource Manager REST API, one build
 * cloud per instance. Configure must be called first: it supplies the cloud id used in traces and
 * the settings from which every path, URL and credential is built. CreateVirtualMachine chains
 * PUTs for an optional public IP, the network interface, the VM and its script extension. Each
 * call goes through Send, which waits out Azure's asynchronous operation before the next step
 * needs its result. DeleteVirtualMachine removes the same resources by the same derived names,
 * then the VHD blob, and calls itself again on HTTP failures.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Landedex.Services
{
    /// <summary>
    /// Build worker machines of an Azure cloud through the Azure Resource Manager REST API: a
    /// network interface (with a public IP when asked, in the load balancer's backend pool when
    /// asked) and a VM whose OS disk is made from the image, tagged with the worker and job ids; a
    /// custom script extension sets LandeDexUrl and WorkerId under the build agent's registry key,
    /// which the agent in Cloud mode waits for. LANDEDEX_AZURE_LOGIN_URL,
    /// LANDEDEX_AZURE_RESOURCE_MANAGER_URL and LANDEDEX_AZURE_BLOB_ENDPOINT point the calls at other
    /// addresses.
    /// </summary>
    public class AzureVirtualMachinesService : IAzureVirtualMachinesService
    {
        const string NETWORK_API_VERSION = "2023-09-01";
        const string COMPUTE_API_VERSION = "2024-03-01";
        private ISystemSettingsService systemSettings;
        /// <summary>
        /// Set only by Configure. Until then this is 0 and azureSettings is null, so the create and
        /// delete paths fail on their first settings read.
        /// </summary>
        private int buildCloudId;
        private BuildCloudAzureSettings azureSettings;

        public AzureVirtualMachinesService(ISystemSettingsService systemSettings)
        {
            this.systemSettings = systemSettings;
        }

        public void Configure(int buildCloudId, BuildCloudAzureSettings azureSettings)
        {
            this.buildCloudId = buildCloudId;
            this.azureSettings = azureSettings;
        }

        public async Task CreateVirtualMachine(string vmName, string workerId, string jobId, string imageName, string osType, string customVmSize, CancellationToken cancellationToken)
        {
            Trace.TraceInformation("AzureVirtualMachinesService.CreateVirtualMachine [{0}]: vmName={1}, workerId={2}, jobId={3}, image={4}, osType={5}, size={6}",
                buildCloudId, vmName, workerId, jobId, imageName, osType, customVmSize);
            try
            {
                // First throws if no configured image has this name (compared ignoring case), and
                // the catch below logs and rethrows that exception.
                var image = azureSettings.Images.First(i => i.Name.Equals(imageName, StringComparison.OrdinalIgnoreCase));
                var vmConfig = azureSettings.VmConfiguration;
                var networking = azureSettings.Networking;
                var url = systemSettings.GetGeneralSettings().ApplicationUrl;
                // Network resources may sit in their own resource group, separate from the VM's
                // group that VmPath uses.
                var network = ResourceGroup(networking.NetworkingResourceGroup) + "/providers/Microsoft.Network/";
                using (var client = await CreateClient("https://management.azure.com/.default"))
                {
                    // One IP configuration on the subnet. The optional public IP and load balancer
                    // pool are added to it before the NIC is created.
                    var ipConfiguration = new JObject { ["subnet"] = Id($"{network}virtualNetworks/{networking.VirtualNetworkName}/subnets/{networking.SubnetName}") };
                    if (networking.AssignPublicIPAddress)
                    {
                        // The IP is named vmName + "-ip", the same name DeleteVirtualMachine
                        // removes. Its id from the response links it to the NIC, and Send returns
                        // only after Azure reports the operation finished.
                        var ip = await Send(client, HttpMethod.Put, $"{network}publicIPAddresses/{vmName}-ip", NETWORK_API_VERSION, new JObject
                        {
                            ["location"] = vmConfig.Location,
                            ["properties"] = new JObject { ["publicIPAllocationMethod"] = "Dynamic" }
                        }, cancellationToken);
                        ipConfiguration["publicIPAddress"] = Id((string)ip["id"]);
                    }
                    if (networking.PlaceBehindAzureLoadBalancer)
                    {
                        ipConfiguration["loadBalancerBackendAddressPools"] = new JArray(Id($"{network}loadBalancers/{networking.LoadBalancerName}/backendAddressPools/{networking.BackendPool}"));
                    }
                    // With no security group name the networkSecurityGroup property is null, so
                    // the NIC gets no group of its own. The NIC's id from the response is what the
                    // VM's network profile points at.
                    var nic = await Send(client, HttpMethod.Put, $"{network}networkInterfaces/{vmName}-nic", NETWORK_API_VERSION, new JObject
                    {
                        ["location"] = vmConfig.Location,
                        ["properties"] = new JObject
                        {
                            ["networkSecurityGroup"] = string.IsNullOrEmpty(networking.SecurityGroupName) ? null : Id($"{network}networkSecurityGroups/{networking.SecurityGroupName}"),
                            ["ipConfigurations"] = new JArray(new JObject { ["name"] = "ipconfig1", ["properties"] = ipConfiguration })
                        }
                    }, cancellationToken);

                    // A VHD is copied to the cloud's storage container; an image id gets a managed
                    // disk that goes with the VM.
                    var osDisk = new JObject { ["name"] = vmName + "-os", ["osType"] = osType, ["createOption"] = "FromImage" };
                    var storageProfile = new JObject { ["osDisk"] = osDisk };
                    // Only an absolute URI counts as a VHD path. Any other value, such as a
                    // resource id starting with "/subscriptions", is treated as an image id.
                    if (Uri.IsWellFormedUriString(image.VhdPathOrImage, UriKind.Absolute))
                    {
                        osDisk["image"] = new JObject { ["uri"] = image.VhdPathOrImage };
                        osDisk["vhd"] = new JObject { ["uri"] = DiskUri(vmName) };
                    }
                    else
                    {
                        storageProfile["imageReference"] = Id(image.VhdPathOrImage);
                        osDisk["deleteOption"] = "Delete";
                    }
                    var vm = VmPath(vmName);
                    // Computer names longer than 15 characters are cut to the Windows limit of 15,
                    // so "build-worker-0123456" becomes "build-worker-01". The admin password is
                    // random and is not kept anywhere in this code.
                    await Send(client, HttpMethod.Put, vm, COMPUTE_API_VERSION, new JObject
                    {
                        ["location"] = vmConfig.Location,
                        ["tags"] = new JObject { ["LandedexWorkerId"] = workerId, ["LandedexJobId"] = jobId },
                        ["properties"] = new JObject
                        {
                            ["hardwareProfile"] = new JObject { ["vmSize"] = customVmSize ?? vmConfig.VmSize },
                            ["storageProfile"] = storageProfile,
                            ["osProfile"] = new JObject { ["computerName"] = vmName.Length > 15 ? vmName.Substring(0, 15) : vmName, ["adminUsername"] = "landedex", ["adminPassword"] = StringExtensions.GenerateRandomPassword(20) },
                            ["networkProfile"] = new JObject { ["networkInterfaces"] = new JArray(Id((string)nic["id"])) }
                        }
                    }, cancellationToken);

                    // The script writes the agent's registry values. A single quote in the URL is
                    // doubled so it stays inside PowerShell's single-quoted literal.
                    var startup = "$key = 'HKLM:\\SOFTWARE\\Landedex\\Build Agent'\r\n" +
                        $"Set-ItemProperty $key LandeDexUrl '{url?.Replace("'", "''")}'\r\n" +
                        $"Set-ItemProperty $key WorkerId '{workerId}'\r\n";
                    // The extension is a child of the VM, so it is installed only after the VM PUT
                    // completes. The script is passed as base64 of UTF-16LE bytes
                    // (Encoding.Unicode), the form -EncodedCommand expects, which avoids quoting
                    // it on the command line.
                    await Send(client, HttpMethod.Put, vm + "/extensions/landedex-agent", COMPUTE_API_VERSION, new JObject
                    {
                        ["location"] = vmConfig.Location,
                        ["properties"] = new JObject
                        {
                            ["publisher"] = "Microsoft.Compute",
                            ["type"] = "CustomScriptExtension",
                            ["typeHandlerVersion"] = "1.10",
                            ["settings"] = new JObject { ["commandToExecute"] = "powershell -ExecutionPolicy Unrestricted -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(startup)) }
                        }
                    }, cancellationToken);
                    Trace.TraceInformation("AzureVirtualMachinesService [{0}]: {1} created", buildCloudId, vmName);
                }
            }
            catch (Exception ex)
            {
                // When a later step fails, resources created by earlier steps are left in place
                // and the error is rethrown to the caller.
                Trace.TraceError("AzureVirtualMachinesService [{0}]: error creating {1}: {2}", buildCloudId, vmName, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// attempt is the number of tries left, this one included, and interval is the pause
        /// between tries in seconds.
        /// </summary>
        public async Task DeleteVirtualMachine(string vmName, string jobId, int attempt, int interval)
        {
            Trace.TraceInformation("AzureVirtualMachinesService.DeleteVirtualMachine [{0}]: vmName={1}, jobId={2}, attempt={3}, interval={4}", buildCloudId, vmName, jobId, attempt, interval);
            try
            {
                var network = ResourceGroup(azureSettings.Networking.NetworkingResourceGroup) + "/providers/Microsoft.Network/";
                using (var client = await CreateClient("https://management.azure.com/.default"))
                {
                    // The VM goes first, then the NIC, then the IP, because Azure refuses to
                    // delete a NIC still attached to a VM or an IP still attached to a NIC. A 404
                    // counts as already gone, so a retry after partial success carries on. No
                    // cancellation token is passed.
                    await Send(client, HttpMethod.Delete, VmPath(vmName), COMPUTE_API_VERSION, null, default);
                    await Send(client, HttpMethod.Delete, $"{network}networkInterfaces/{vmName}-nic", NETWORK_API_VERSION, null, default);
                    await Send(client, HttpMethod.Delete, $"{network}publicIPAddresses/{vmName}-ip", NETWORK_API_VERSION, null, default);
                }
                // A managed disk goes with the VM through its deleteOption. Only an unmanaged VHD
                // blob needs removing here, and only when a storage account name is configured.
                if (!string.IsNullOrEmpty(azureSettings.VmConfiguration.DiskStorageAccountName))
                {
                    using (var client = await CreateClient("https://storage.azure.com/.default"))
                    {
                        // Blob calls made with a bearer token need an x-ms-version header. A 404
                        // means the blob is already gone.
                        client.DefaultRequestHeaders.Add("x-ms-version", "2021-08-06");
                        using (var response = await client.DeleteAsync(DiskUri(vmName)))
                        {
                            if (response.StatusCode != HttpStatusCode.NotFound)
                            {
                                await response.EnsureSuccessfulResponse();
                            }
                        }
                    }
                }
            }
            catch (HttpRequestException ex) when (attempt > 1)
            {
                // Only HttpRequestException is retried, and only while tries remain. With attempt
                // 3 and interval 10 there are up to three tries 10 seconds apart, and the third
                // failure propagates. Other exceptions pass straight out.
                Trace.TraceWarning("AzureVirtualMachinesService [{0}]: error deleting {1}: {2}", buildCloudId, vmName, ex.Message);
                await Task.Delay(TimeSpan.FromSeconds(interval));
                await DeleteVirtualMachine(vmName, jobId, attempt - 1, interval);
            }
        }

        private string ResourceGroup(string name)
        {
            // Every resource path starts from the subscription id and a leading "/". Send trims
            // that slash so the path resolves against the client's base address.
            return $"/subscriptions/{azureSettings.AzureAccount.SubscriptionId}/resourceGroups/{name}";
        }

        private string VmPath(string vmName)
        {
            return ResourceGroup(azureSettings.VmConfiguration.VmResourceGroup) + "/providers/Microsoft.Compute/virtualMachines/" + vmName;
        }

        private string DiskUri(string vmName)
        {
            var storage = string.Format(EnvironmentUtility.GetTweakEnvironmentVariable("LANDEDEX_AZURE_BLOB_ENDPOINT", "https://{0}.blob.core.windows.net"), azureSettings.VmConfiguration.DiskStorageAccountName);
            return $"{storage.TrimEnd('/')}/{azureSettings.VmConfiguration.DiskStorageContainer}/{vmName}-os.vhd";
        }

        /// <summary>
        /// Resource Manager refers to another resource through an object holding only its id.
        /// </summary>
        private static JObject Id(string id)
        {
            return new JObject { ["id"] = id };
        }

        /// <summary>
        /// A client on the resource manager with a token of the cloud's service principal for the
        /// scope.
        /// </summary>
        private async Task<HttpClient> CreateClient(string scope)
        {
            var account = azureSettings.AzureAccount;
            // Uses the client-credentials grant at the tenant's v2.0 token endpoint. The scope
            // picks the audience: resource manager or storage.
            var login = EnvironmentUtility.GetTweakEnvironmentVariable("LANDEDEX_AZURE_LOGIN_URL", "https://login.microsoftonline.com").TrimEnd('/');
            // The base address ends with "/" so relative paths from Send are appended to it rather
            // than replacing its last segment. The token request uses an absolute URL and ignores
            // the base address.
            var client = new HttpClient { BaseAddress = new Uri(EnvironmentUtility.GetTweakEnvironmentVariable("LANDEDEX_AZURE_RESOURCE_MANAGER_URL", "https://management.azure.com").TrimEnd('/') + "/") };
            using (var response = await client.PostAsync($"{login}/{account.TenantId}/oauth2/v2.0/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = account.ClientId,
                ["client_secret"] = account.ClientSecret,
                ["scope"] = scope
            })))
            {
                await response.EnsureSuccessfulResponse();
                var token = JObject.Parse(await response.Content.ReadAsStringAsync());
                // A new token is fetched for every client. Each caller disposes its client through
                // its using block.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)token["access_token"]);
            }
            return client;
        }

        /// <summary>
        /// Sends one resource manager call and waits for its long-running operation; a resource to
        /// delete that is not found is already gone.
        /// </summary>
        private static async Task<JObject> Send(HttpClient client, HttpMethod method, string path, string apiVersion, JObject body, CancellationToken cancellationToken)
        {
            // The api-version query parameter is added to every call, and Resource Manager needs
            // it on each request.
            using (var request = new HttpRequestMessage(method, path.TrimStart('/') + "?api-version=" + apiVersion))
            {
                if (body != null)
                {
                    request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
                }
                using (var response = await client.SendAsync(request, cancellationToken))
                {
                    // For DELETE, a 404 means the resource is already gone, and null is returned.
                    // For other methods a 404 fails in the check below.
                    if (method == HttpMethod.Delete && response.StatusCode == HttpStatusCode.NotFound)
                    {
                        return null;
                    }
                    await response.EnsureSuccessfulResponse();
                    // A long-running call returns an Azure-AsyncOperation URL, which is polled
                    // every 5 seconds until the status leaves InProgress. Any final status other
                    // than Succeeded throws HttpRequestException with the operation's body, and
                    // the delete retry catches that. A missing status reads as null and also
                    // throws.
                    if (response.Headers.TryGetValues("Azure-AsyncOperation", out var operation))
                    {
                        var status = "InProgress";
                        while (status == "InProgress")
                        {
                            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
                            using (var poll = await client.GetAsync(operation.First(), cancellationToken))
                            {
                                await poll.EnsureSuccessfulResponse();
                                var result = JObject.Parse(await poll.Content.ReadAsStringAsync());
                                status = (string)result["status"];
                                if (status != "InProgress" && status != "Succeeded")
                                {
                                    throw new HttpRequestException($"{method} {path}: {result}");
                                }
                            }
                        }
                    }
                    // The body returned is from the first response, not from the poll; for a PUT
                    // it carries the resource id that the caller links to. An empty body, as a
                    // DELETE may give, returns null.
                    var text = await response.Content.ReadAsStringAsync();
                    return string.IsNullOrEmpty(text) ? null : JObject.Parse(text);
                }
            }
        }
    }
}
