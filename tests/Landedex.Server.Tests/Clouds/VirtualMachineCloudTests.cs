/*
 * Runs whole jobs of the StartedServer fixture on Azure, GCE and AmazonEC2 clouds, checks the
 * machine each job creates, and checks that completing the job removes it. StartJob creates a
 * project on the given cloud, sets the server's ApplicationUrl to the agents listener and creates
 * a one-job build. WorkerId then polls until the job has a cloud job row, and the VM name is "av-"
 * followed by that worker id. Each test polls the stub's recorded state under its lock, or EC2
 * through moto, until the machine shows up, then calls CompleteWorkerJob and polls until the
 * machine is gone. xUnit builds this class anew for each test, so every test gets fresh stub
 * servers on free ports and new process-wide environment variables pointing at them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.Runtime;
using Autofac;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Server.Tests.Start;
using Landedex.Services;
using Landedex.Stubs;
using Xunit;

namespace Landedex.Server.Tests.Clouds
{
    /// <summary>
    /// Jobs of the started server on Azure and GCE clouds, whose API calls reach the stand-ins of
    /// stubs/ (on free ports, the LANDEDEX_AZURE_* and LANDEDEX_GCE_* settings pointing at them),
    /// and on an AmazonEC2 cloud, on moto's EC2 (AWS_ENDPOINT_URL_EC2 pointing at it).
    /// </summary>
    public class VirtualMachineCloudTests : IClassFixture<StartedServer>, IDisposable
    {
        readonly StartedServer server;
        /// <summary>
        /// Field initializers run per instance, so each test gets its own ports.
        /// </summary>
        readonly string azureUrl = "http://127.0.0.1:" + LocalServers.FreePort();
        readonly string gceUrl = "http://127.0.0.1:" + LocalServers.FreePort();
        readonly AzureManagementServer azure;
        readonly ComputeEngineServer gce;

        public VirtualMachineCloudTests(StartedServer server)
        {
            this.server = server;
            azure = new AzureManagementServer(azureUrl + "/");
            gce = new ComputeEngineServer(gceUrl + "/");
            Environment.SetEnvironmentVariable("LANDEDEX_AZURE_LOGIN_URL", azureUrl);
            Environment.SetEnvironmentVariable("LANDEDEX_AZURE_RESOURCE_MANAGER_URL", azureUrl);
            // The {0} is taken by the storage account name; with DiskStorageAccountName "disks",
            // the OS disk URI starts with azureUrl/disks.
            Environment.SetEnvironmentVariable("LANDEDEX_AZURE_BLOB_ENDPOINT", azureUrl + "/{0}");
            Environment.SetEnvironmentVariable("LANDEDEX_GCE_TOKEN_URL", gceUrl + "/token");
            Environment.SetEnvironmentVariable("LANDEDEX_GCE_API_URL", gceUrl + "/compute/v1/");
        }

        string ApplicationUrl
        {
            get
            {
                // The port of the fixture's agents listener; StartJob writes this as the
                // ApplicationUrl that every cloud hands to its VM.
                return "http://localhost:" + ((IPEndPoint)server.Agents.LocalEndpoint).Port;
            }
        }

        // A one-job build of a new account whose cloud is the one given and whose image is "ubuntu";
        // the server's build manager takes the job to the cloud.
        async Task<string> StartJob(string cloudType, object cloudSettings)
        {
            var project = await server.NewProject(null, "version: 1.0.{build}\n", cloudType: cloudType, cloudSettings: cloudSettings);
            using var scope = server.Container.BeginLifetimeScope();
            var systemSettings = scope.Resolve<ISystemSettingsService>();
            var general = systemSettings.GetGeneralSettings();
            general.ApplicationUrl = ApplicationUrl;
            // Saved before the build is created, so the worker startup values compared below equal
            // ApplicationUrl.
            systemSettings.UpdateGeneralSettings(general);
            var commit = new VcsCommit { CommitId = "0123456789abcdef", Branch = "main", Message = "Add page", LandedexYml = "version: 1.0.{build}\n", Timestamp = DateTimeOffset.UtcNow };
            // The project is loaded again through IProjectService in this scope before the build
            // is created for it.
            var build = await scope.Resolve<IBuildService>().CreateBuild(scope.Resolve<IProjectService>().GetProject(project.ProjectId), "main", commit, false);
            // The YAML has no matrix, so the build has exactly one job.
            return build.Jobs.Single().JobId;
        }

        // The job's worker once the build manager has sent it to the cloud, and the job completed
        // as its build agent completes it.
        async Task<string> WorkerId(string jobId)
        {
            // Polls new scopes until a cloud job row exists for the job, then returns its worker
            // id.
            return (await server.Until(s => s.Resolve<IBuildCloudJobRepository>().Get(j => j.JobId == jobId), j => j != null)).WorkerId;
        }

        async Task CompleteJob(string jobId)
        {
            using var scope = server.Container.BeginLifetimeScope();
            await scope.Resolve<IBuildService>().CompleteWorkerJob(jobId, "success");
        }

        /// <summary>
        /// Reads under the given lock, because the stubs record requests on their own threads. It
        /// polls every 200 ms for up to 60 seconds, and when time runs out it returns the last
        /// value instead of throwing, so the assertions that follow report the failure.
        /// </summary>
        static async Task<T> Until<T>(object gate, Func<T> read, Func<T, bool> done)
        {
            for (var deadline = DateTime.UtcNow.AddSeconds(60); ; await Task.Delay(200))
            {
                T value;
                lock (gate)
                {
                    value = read();
                }
                if (done(value) || DateTime.UtcNow > deadline)
                {
                    return value;
                }
            }
        }

        static BuildCloudAzureSettings AzureSettings(string image)
        {
            // The image is listed as Ubuntu while the account's image is ubuntu; the tests that
            // expect a VM rely on these two matching.
            return new BuildCloudAzureSettings
            {
                AzureAccount = new BuildCloudAzureSettings.AzureAccountSettings { ClientId = "app", ClientSecret = "secret", TenantId = "tenant", SubscriptionId = "sub" },
                VmConfiguration = new BuildCloudAzureSettings.VmConfigurationSettings { VmResourceGroup = "workers", Location = "westeurope", VmSize = "Standard_D2s_v3", DiskStorageAccountName = "disks", DiskStorageContainer = "vhds" },
                Networking = new BuildCloudAzureSettings.NetworkingSettings { NetworkingResourceGroup = "net", VirtualNetworkName = "vnet", SubnetName = "builds", SecurityGroupName = "nsg", AssignPublicIPAddress = true },
                Images = { new BuildCloudAzureSettings.Image { Name = "Ubuntu", VhdPathOrImage = image } }
            };
        }

        [Fact]
        public async Task AzureJobCreatesItsVmWithTheWorkersSettingsAndCompletingItDeletesIt()
        {
            // The VHD path points at the Azure stub's own URL.
            var jobId = await StartJob(BuildCloudType.Azure, AzureSettings(azureUrl + "/images/vhds/ubuntu.vhd"));
            var vmName = "av-" + await WorkerId(jobId);

            var vm = "/subscriptions/sub/resourceGroups/workers/providers/Microsoft.Compute/virtualMachines/" + vmName;
            var extension = await Until(azure.Requests, () => azure.Resources.GetValueOrDefault(vm + "/extensions/landedex-agent"), e => e != null);
            Assert.NotNull(extension);
            var command = (string)extension["properties"]["settings"]["commandToExecute"];
            // The command ends with a base64 argument after its last space, which decodes as
            // UTF-16 text into the startup script.
            var startup = Encoding.Unicode.GetString(Convert.FromBase64String(command.Substring(command.LastIndexOf(' ') + 1)));
            // The values the extension sets under the agent's key, which its Cloud mode waits for.
            Assert.StartsWith("$key = 'HKLM:\\SOFTWARE\\Landedex\\Build Agent'", startup);
            // Takes each Set-ItemProperty $key Name 'value' pair in script order.
            var values = Regex.Matches(startup, @"Set-ItemProperty \$key (\w+) '([^']*)'").Select(m => (m.Groups[1].Value, m.Groups[2].Value));
            // The WorkerId value is the VM name without its "av-" prefix.
            Assert.Equal(new[] { ("LandeDexUrl", ApplicationUrl), ("WorkerId", vmName.Substring(3)) }, values);
            var properties = azure.Resources[vm]["properties"];
            Assert.Equal("Standard_D2s_v3", (string)properties["hardwareProfile"]["vmSize"]);
            // The OS disk goes into the disks storage account, container vhds, under the name
            // <vm>-os.vhd.
            Assert.Equal(azureUrl + $"/disks/vhds/{vmName}-os.vhd", (string)properties["storageProfile"]["osDisk"]["vhd"]["uri"]);
            var nic = azure.Resources[(string)properties["networkProfile"]["networkInterfaces"][0]["id"]]["properties"];
            // The subnet comes from the networking resource group, not from the VM's group.
            Assert.Equal("/subscriptions/sub/resourceGroups/net/providers/Microsoft.Network/virtualNetworks/vnet/subnets/builds", (string)nic["ipConfigurations"][0]["properties"]["subnet"]["id"]);
            // AssignPublicIPAddress true makes the NIC refer to a public IP resource that the stub
            // holds.
            Assert.True(azure.Resources.ContainsKey((string)nic["ipConfigurations"][0]["properties"]["publicIPAddress"]["id"]));
            Assert.Equal(5, azure.Resources.Count);

            await CompleteJob(jobId);
            // Completing the job must delete every resource the job created on the stub.
            Assert.Empty(await Until(azure.Requests, () => azure.Resources.Keys.ToList(), k => k.Count == 0));
        }

        [Fact]
        public async Task GceJobCreatesItsInstanceWithTheWorkersSettingsAndCompletingItDeletesIt()
        {
            using var rsa = RSA.Create(2048);
            // A self-signed certificate whose PFX export, in base64, serves as the service account
            // key.
            var certificate = new CertificateRequest("CN=builds", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
            var jobId = await StartJob(BuildCloudType.GCE, new BuildCloudGceSettings
            {
                GoogleAccount = new BuildCloudGceSettings.GoogleAccountSettings
                {
                    ServiceAccountEmail = "builds@acme.iam.gserviceaccount.com", ProjectName = "acme",
                    ServiceAccountCertificateBase64 = Convert.ToBase64String(certificate.Export(X509ContentType.Pfx, "notasecret"))
                },
                VmConfiguration = new BuildCloudGceSettings.VmConfigurationSettings { ZoneName = "europe-west1-b", SizeName = "n1-standard-2", Tags = "builds, landedex" },
                Networking = new BuildCloudGceSettings.NetworkingSettings { NetworkName = "default", AssignExternalIP = true },
                Images = { new BuildCloudGceSettings.Image { Name = "Ubuntu", SnapshotOrImage = "global/images/ubuntu-builds", SizeGB = 60 } }
            });
            var vmName = "av-" + await WorkerId(jobId);

            // The GCE stub keys instances as project/zone/name.
            var instance = await Until(gce.Requests, () => gce.Instances.GetValueOrDefault("acme/europe-west1-b/" + vmName), i => i != null);
            Assert.NotNull(instance);
            // The last token request the stub received was signed for the configured service
            // account email.
            Assert.Equal("builds@acme.iam.gserviceaccount.com", (string)gce.Assertions.Last()["iss"]);
            Assert.Equal("zones/europe-west1-b/machineTypes/n1-standard-2", (string)instance["machineType"]);
            Assert.Equal("global/images/ubuntu-builds", (string)instance["disks"][0]["initializeParams"]["sourceImage"]);
            Assert.Equal("60", (string)instance["disks"][0]["initializeParams"]["diskSizeGb"]);
            Assert.Equal("ONE_TO_ONE_NAT", (string)instance["networkInterfaces"][0]["accessConfigs"][0]["type"]);
            // Tags "builds, landedex" are split at the comma and trimmed into two items.
            Assert.Equal(new[] { "builds", "landedex" }, instance["tags"]["items"].AsArray().Select(t => (string)t));
            // The metadata attributes the agent's GCE mode reads.
            var metadata = instance["metadata"]["items"].AsArray().Select(i => ((string)i["key"], (string)i["value"]));
            Assert.Equal(new[] { ("landedexUrl", ApplicationUrl), ("workerId", vmName.Substring(3)) }, metadata);

            await CompleteJob(jobId);
            Assert.Empty(await Until(gce.Requests, () => gce.Instances.Keys.ToList(), k => k.Count == 0));
        }

        [Fact]
        public async Task AmazonEC2JobStartsItsInstanceWithTheWorkersSettingsAndCompletingItTerminatesIt()
        {
            var port = LocalServers.FreePort();
            // The using disposes the process handle, and the finally block kills the whole moto
            // process tree.
            using var moto = LocalServers.Start("moto_server", $"-H 127.0.0.1 -p {port}", port);
            try
            {
                // Points the server's EC2 client at moto for the rest of the process.
                Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_EC2", $"http://127.0.0.1:{port}");
                using var ec2 = new AmazonEC2Client(new BasicAWSCredentials("key", "secret"), new AmazonEC2Config { ServiceURL = $"http://127.0.0.1:{port}", AuthenticationRegion = "us-east-1" });
                // The first image in moto's own catalog serves as the cloud's Ubuntu image.
                var imageId = (await ec2.DescribeImagesAsync(new DescribeImagesRequest())).Images[0].ImageId;
                var jobId = await StartJob(BuildCloudType.AmazonEC2, new BuildCloudAmazonEC2Settings
                {
                    AwsAccount = new BuildCloudAmazonEC2Settings.AwsAccountSettings { AccessKeyId = "key", SecretAccessKey = "secret" },
                    VmConfiguration = new BuildCloudAmazonEC2Settings.VmConfigurationSettings { Region = "us-east-1", InstanceSize = "t2.micro" },
                    Images = { new BuildCloudAmazonEC2Settings.Image { Name = "Ubuntu", ImageId = imageId } }
                });
                var workerId = await WorkerId(jobId);

                // The instance is found by its LandedexWorkerId tag, which equals the worker id.
                var byWorker = new DescribeInstancesRequest { Filters = new List<Filter> { new Filter("tag:LandedexWorkerId", new List<string> { workerId }) } };
                // The client is used as the polling lock; Reservations may be null before anything
                // is launched, hence the ?. operator.
                var instance = await Until(ec2, () => ec2.DescribeInstancesAsync(byWorker).Result.Reservations?.SelectMany(r => r.Instances).FirstOrDefault(), i => i != null);
                Assert.NotNull(instance);
                Assert.Equal(imageId, instance.ImageId);
                Assert.Equal("av-" + workerId, instance.Tags.Single(t => t.Key == "Name").Value);
                // The JSON the agent's AmazonEC2 mode reads from the user data.
                var userData = await ec2.DescribeInstanceAttributeAsync(new DescribeInstanceAttributeRequest { InstanceId = instance.InstanceId, Attribute = "userData" });
                // The user data is base64 JSON, and its properties are compared in order.
                var settings = JsonNode.Parse(Convert.FromBase64String(userData.InstanceAttribute.UserData)).AsObject().Select(p => (p.Key, (string)p.Value));
                Assert.Equal(new[] { ("landedexUrl", ApplicationUrl), ("workerId", workerId) }, settings);

                await CompleteJob(jobId);
                // A terminated instance still answers the tag filter, so the test waits for its
                // state to become terminated.
                var state = await Until(ec2, () => ec2.DescribeInstancesAsync(byWorker).Result.Reservations.SelectMany(r => r.Instances).Single().State.Name, n => n == InstanceStateName.Terminated);
                Assert.Equal(InstanceStateName.Terminated, state);
            }
            finally
            {
                moto.Kill(true);
            }
        }

        [Fact]
        public async Task JobOnAnImageTheCloudDoesNotListIsCancelled()
        {
            var settings = AzureSettings(azureUrl + "/images/vhds/ubuntu.vhd");
            // Renaming the cloud's only image leaves ubuntu unlisted.
            settings.Images[0].Name = "Windows";
            var jobId = await StartJob(BuildCloudType.Azure, settings);

            // Reads the job's event log partition, BuildJob_<jobId>, until a cancellation entry
            // appears.
            var cancelled = await server.Until(s => s.Resolve<IEventLogRepository>().GetMany(e => e.PartitionKey == "BuildJob_" + jobId && e.Message == "Job has been cancelled").Select(e => e.Details).ToList(),
                d => d.Count > 0);

            Assert.Equal(new[] { "Image 'ubuntu' is not supported by the target cloud." }, cancelled);
            lock (azure.Requests)
            {
                // No PUT reached the Azure stub, so no resource was created for the cancelled job.
                Assert.DoesNotContain(azure.Requests, r => r.StartsWith("PUT "));
            }
        }

        public void Dispose()
        {
            // Both stub servers are stopped after every test, since each test starts its own.
            azure.Dispose();
            gce.Dispose();
        }
    }
}
