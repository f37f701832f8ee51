using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.Runtime;
using Autofac;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Services;
using Xunit;

namespace Landedex.Server.Tests.Clouds
{
    /// <summary>
    /// An AmazonEC2 cloud of the server's container on moto's EC2 (moto_server on a free port,
    /// AWS_ENDPOINT_URL_EC2 pointing at it).
    /// </summary>
    public class AmazonEC2CloudTests : IClassFixture<ServerContainer>, IDisposable
    {
        readonly ServerContainer services;
        readonly Process moto;
        readonly AmazonEC2Client ec2;

        public AmazonEC2CloudTests(ServerContainer services)
        {
            this.services = services;
            var port = LocalServers.FreePort();
            moto = LocalServers.Start("moto_server", $"-H 127.0.0.1 -p {port}", port);
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_EC2", $"http://127.0.0.1:{port}");
            ec2 = new AmazonEC2Client(new BasicAWSCredentials("key", "secret"), new AmazonEC2Config { ServiceURL = $"http://127.0.0.1:{port}", AuthenticationRegion = "us-east-1" });
        }

        [Fact]
        public async Task CloudStartsAnInstanceForTheWorkerAndDecommissionTerminatesIt()
        {
            using var scope = services.Container.BeginLifetimeScope();
            var systemSettings = scope.Resolve<ISystemSettingsService>();
            var general = systemSettings.GetGeneralSettings();
            general.ApplicationUrl = "http://landedex.example.test";
            systemSettings.UpdateGeneralSettings(general);
            var account = new Account { Name = "ec2-" + Guid.NewGuid().ToString("N"), AllowCustomBuildEnvironment = true, Created = DateTime.UtcNow };
            scope.Resolve<IAccountRepository>().Add(account);
            scope.Resolve<IUnitOfWork>().Commit();
            var imageId = (await ec2.DescribeImagesAsync(new DescribeImagesRequest())).Images[0].ImageId;

            var clouds = scope.Resolve<IBuildCloudConfigurationService>();
            await clouds.AddCloud(account, new AddBuildCloudConfigurationRequest
            {
                Name = "ec2",
                CloudType = BuildCloudType.AmazonEC2,
                WorkersCapacity = 2,
                Settings = new BuildCloudConfigurationSettings
                {
                    CloudSettings = new BuildCloudAmazonEC2Settings
                    {
                        AwsAccount = new BuildCloudAmazonEC2Settings.AwsAccountSettings { AccessKeyId = "key", SecretAccessKey = "secret" },
                        VmConfiguration = new BuildCloudAmazonEC2Settings.VmConfigurationSettings { Region = "us-east-1", InstanceSize = "t2.micro" },
                        Images = { new BuildCloudAmazonEC2Settings.Image { Name = "Windows Server", ImageId = imageId } }
                    }
                }
            });
            var config = clouds.GetCloudConfiguration(clouds.GetCloudByGroupName(account.AccountId, "ec2").BuildCloudId);
            var cloudJob = new BuildCloudJob { WorkerId = Guid.NewGuid().ToString("N"), JobId = "job-1", BuildCloudId = config.BuildCloudId, BuildWorkerImage = new BuildWorkerImage { Name = "windows server" } };
            await clouds.GetCloudService(config).ProvisionCloudWorker(cloudJob, default);

            var byWorker = new DescribeInstancesRequest { Filters = new List<Filter> { new Filter("tag:LandedexWorkerId", new List<string> { cloudJob.WorkerId }) } };
            Instance instance = null;
            for (var stopwatch = Stopwatch.StartNew(); instance == null && stopwatch.Elapsed < TimeSpan.FromSeconds(30); await Task.Delay(200))
            {
                instance = (await ec2.DescribeInstancesAsync(byWorker)).Reservations?.SelectMany(r => r.Instances).FirstOrDefault();
            }
            Assert.NotNull(instance);
            Assert.Equal(imageId, instance.ImageId);
            Assert.Equal("av-" + cloudJob.WorkerId, instance.Tags.Single(t => t.Key == "Name").Value);
            var userData = await ec2.DescribeInstanceAttributeAsync(new DescribeInstanceAttributeRequest { InstanceId = instance.InstanceId, Attribute = "userData" });
            // The JSON the agent's AmazonEC2 mode reads from the user data.
            var settings = JsonNode.Parse(Convert.FromBase64String(userData.InstanceAttribute.UserData)).AsObject().Select(p => (p.Key, (string)p.Value));
            Assert.Equal(new[] { ("landedexUrl", "http://landedex.example.test"), ("workerId", cloudJob.WorkerId) }, settings);

            await clouds.GetCloudService(config).DecommissionCloudWorker(cloudJob.WorkerId, cloudJob.JobId, config);
            var state = (await ec2.DescribeInstancesAsync(byWorker)).Reservations.SelectMany(r => r.Instances).Single().State.Name;
            Assert.Equal(InstanceStateName.Terminated, state);
        }

        public void Dispose()
        {
            ec2.Dispose();
            moto.Kill(true);
            moto.WaitForExit();
        }
    }
}
