/*
 * Creates and terminates EC2 instances that act as build workers for one build cloud. Configure
 * must be called first, because both operations read the settings and cloud id it stores. A new
 * instance carries a Name tag, and deletion finds instances by that tag, so the VM name links the
 * two. Every call builds its own client from the configured region and credentials.
 */
using System.Diagnostics;
using System.Text;
using Amazon;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Landedex.Services
{
    /// <summary>
    /// Build worker machines of an AmazonEC2 cloud: each is an instance tagged with its name and
    /// worker id, whose user data is the JSON the build agent in AmazonEC2 mode reads
    /// ({"landedexUrl": server URL, "workerId": worker id}). AWS_ENDPOINT_URL_EC2 points the client
    /// at another EC2 endpoint.
    /// </summary>
    public class AmazonEC2VirtualMachinesService : IAmazonEC2VirtualMachinesService
    {
        /// <summary>
        /// The attempt number at which a failed delete is no longer retried.
        /// </summary>
        const int MAX_DELETION_ATTEMPTS = 3;
        private ISystemSettingsService systemSettings;
        /// <summary>
        /// Used only to tag trace messages.
        /// </summary>
        private int buildCloudId;
        private BuildCloudAmazonEC2Settings awsSettings;

        public AmazonEC2VirtualMachinesService(ISystemSettingsService systemSettings)
        {
            this.systemSettings = systemSettings;
        }

        public void Configure(int buildCloudId, BuildCloudAmazonEC2Settings awsSettings)
        {
            this.buildCloudId = buildCloudId;
            this.awsSettings = awsSettings;
        }

        public async Task CreateVirtualMachine(string vmName, string workerId, string imageName, CancellationToken cancellationToken)
        {
            Trace.TraceInformation("AmazonEC2VirtualMachinesService.CreateVirtualMachine [{0}]: vmName={1}, workerId={2}, image={3}", buildCloudId, vmName, workerId, imageName);
            try
            {
                // First throws when no image has this name, compared ignoring case. The catch
                // below traces the error and rethrows it.
                var image = awsSettings.Images.First(i => i.Name.Equals(imageName, StringComparison.OrdinalIgnoreCase));
                var url = systemSettings.GetGeneralSettings().ApplicationUrl;
                // The agent reads this JSON as the instance's user data; EC2 expects it as base64
                // text.
                var userData = new JObject { ["landedexUrl"] = url, ["workerId"] = workerId };
                // An empty key pair name becomes null, so the instance starts without an SSH key.
                var request = new RunInstancesRequest
                {
                    ImageId = image.ImageId,
                    InstanceType = awsSettings.VmConfiguration.InstanceSize,
                    KeyName = string.IsNullOrEmpty(awsSettings.VmConfiguration.KeyPairName) ? null : awsSettings.VmConfiguration.KeyPairName,
                    MinCount = 1,
                    MaxCount = 1,
                    UserData = Convert.ToBase64String(Encoding.UTF8.GetBytes(userData.ToString(Formatting.None))),
                    NetworkInterfaces = new List<InstanceNetworkInterfaceSpecification>
                    {
                        new InstanceNetworkInterfaceSpecification
                        {
                            // The single primary interface. Without Networking settings, it has no
                            // explicit subnet and gets no public IP.
                            DeviceIndex = 0,
                            SubnetId = awsSettings.Networking?.SubnetId,
                            AssociatePublicIpAddress = awsSettings.Networking?.AssignPublicIPAddress ?? false,
                            Groups = string.IsNullOrEmpty(awsSettings.VmConfiguration.SecurityGroupId) ? null : new List<string> { awsSettings.VmConfiguration.SecurityGroupId }
                        }
                    },
                    TagSpecifications = new List<TagSpecification>
                    {
                        new TagSpecification
                        {
                            // The Name tag must equal vmName, because DeleteVirtualMachine finds
                            // instances only through that tag.
                            ResourceType = ResourceType.Instance,
                            Tags = new List<Tag> { new Tag("Name", vmName), new Tag("LandedexWorkerId", workerId) }
                        }
                    }
                };
                using (var client = CreateClient())
                {
                    var response = await client.RunInstancesAsync(request, cancellationToken);
                    // MinCount and MaxCount of 1 make the first instance the only one started.
                    Trace.TraceInformation("AmazonEC2VirtualMachinesService [{0}]: {1} started as {2}", buildCloudId, vmName, response.Reservation.Instances[0].InstanceId);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("AmazonEC2VirtualMachinesService [{0}]: error creating {1}: {2}", buildCloudId, vmName, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Retries only AWS service errors, waiting 5 seconds between attempts. Called with attempt
        /// 1, it tries up to three times, and the third failure propagates. Other exceptions
        /// propagate at once.
        /// </summary>
        public async Task DeleteVirtualMachine(string vmName, int attempt)
        {
            Trace.TraceInformation("AmazonEC2VirtualMachinesService.DeleteVirtualMachine [{0}]: vmName={1}, attempt={2}", buildCloudId, vmName, attempt);
            try
            {
                using (var client = CreateClient())
                {
                    // Every non-terminated instance with this name is matched, so duplicate names
                    // all get terminated. When none is found, nothing happens and no error is
                    // raised.
                    var instances = await client.DescribeInstancesAsync(new DescribeInstancesRequest
                    {
                        Filters = new List<Filter>
                        {
                            new Filter("tag:Name", new List<string> { vmName }),
                            new Filter("instance-state-name", new List<string> { "pending", "running", "stopping", "stopped" })
                        }
                    });
                    // Reservations may be null, which is treated as no instances.
                    var ids = (instances.Reservations ?? new List<Reservation>()).SelectMany(r => r.Instances).Select(i => i.InstanceId).ToList();
                    if (ids.Count > 0)
                    {
                        await client.TerminateInstancesAsync(new TerminateInstancesRequest { InstanceIds = ids });
                    }
                }
            }
            catch (AmazonServiceException ex) when (attempt < MAX_DELETION_ATTEMPTS)
            {
                Trace.TraceWarning("AmazonEC2VirtualMachinesService [{0}]: error deleting {1}: {2}", buildCloudId, vmName, ex.Message);
                await Task.Delay(TimeSpan.FromSeconds(5));
                await DeleteVirtualMachine(vmName, attempt + 1);
            }
        }

        private AmazonEC2Client CreateClient()
        {
            // Takes the system name of the region, such as "us-east-1".
            var config = new AmazonEC2Config { RegionEndpoint = RegionEndpoint.GetBySystemName(awsSettings.VmConfiguration.Region) };
            // When the override is set, requests go to that URL and are still signed for the
            // configured region.
            var serviceUrl = EnvironmentUtility.GetTweakEnvironmentVariable("AWS_ENDPOINT_URL_EC2", null);
            if (serviceUrl != null)
            {
                config.ServiceURL = serviceUrl;
                config.AuthenticationRegion = awsSettings.VmConfiguration.Region;
            }
            // Static access keys from the cloud's AWS account settings.
            return new AmazonEC2Client(new BasicAWSCredentials(awsSettings.AwsAccount.AccessKeyId, awsSettings.AwsAccount.SecretAccessKey), config);
        }
    }
}
