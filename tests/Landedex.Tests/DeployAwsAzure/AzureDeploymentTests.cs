/*
 * Runs the Azure deployment providers, resolved by key from the Autofac ProvidersModule, against
 * the Azurite blob storage from the shared LocalCloudServers fixture. For cloud services it also
 * uses a local AzureManagementServer. Each test instance works in its own fresh container. The
 * tests check the blobs left in it, the recorded management requests, and the deployment XML the
 * server kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Autofac;
using Landedex.Deploy;
using Landedex.Stubs;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Xunit;

namespace Landedex.Tests.DeployAwsAzure
{
    [Collection("cloud")]
    public class AzureDeploymentTests
    {
        private static readonly XNamespace Ns = "http://schemas.microsoft.com/windowsazure";
        private readonly CloudBlobClient blobs;
        /// <summary>
        /// Unique per test instance: "c" plus 32 lowercase hex digits is 33 characters of letters
        /// and digits, inside the 3 to 63 length range that the container rule below enforces.
        /// </summary>
        private readonly string container = "c" + Guid.NewGuid().ToString("N");

        public AzureDeploymentTests(LocalCloudServers servers)
        {
            var account = LocalCloudServers.AzuriteAccount;
            // BlobUrl is a format string that takes the account name; only the blob endpoint is
            // given, and the queue, table and file endpoints stay null.
            blobs = new CloudStorageAccount(new StorageCredentials(account, LocalCloudServers.AzuriteKey), new Uri(string.Format(servers.BlobUrl, account)), null, null, null).CreateCloudBlobClient();
        }

        private async Task<IEnumerable<CloudBlockBlob>> List(string prefix)
        {
            // The true argument asks for a flat listing, so blobs under virtual folders such as
            // web/v2/ are returned; a null prefix lists the whole container.
            return (await blobs.GetContainerReference(container).ListBlobsSegmentedAsync(prefix, true, BlobListingDetails.None, null, null, null, null)).Results.Cast<CloudBlockBlob>();
        }

        private static Task Deploy(string key, DeploymentContext context, Dictionary<string, string> settings)
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule(new Landedex.Deploy.Azure.IoC.ProvidersModule());
            using (var container = builder.Build())
            {
                // Credentials are written into the caller's dictionary, so a test that deploys
                // twice passes a fresh copy each time.
                settings["storage_account_name"] = LocalCloudServers.AzuriteAccount;
                settings["storage_access_key"] = LocalCloudServers.AzuriteKey;
                return container.ResolveKeyed<IDeploymentProvider>(key).Deploy(new RecordingConsole(), context, settings, CancellationToken.None);
            }
        }

        [Fact]
        public async Task BlobUnzipsIntoFolderWithContentTypes()
        {
            var context = new DeploymentContext();
            context.Artifacts.Add(AwsDeploymentTests.Artifact("site.zip", ArtifactType.Zip, ("index.html", "<p>hi</p>"), ("js/app.wasm", "x")));
            context.Artifacts.Add(AwsDeploymentTests.Artifact("notes.txt", ArtifactType.File));

            // The folder is given with a backslash, but blob names come out under "web/v2/". The
            // zip is unpacked into that folder, and the plain file lands beside its entries.
            await Deploy("AzureBlob", context, new Dictionary<string, string> { ["container"] = container, ["folder"] = "web\\v2", ["unzip"] = "true", ["set_content_type"] = "true" });

            var found = (await List("web/v2/")).ToDictionary(b => b.Name, b => b.Properties.ContentType);
            // With set_content_type, each blob's type follows its extension: .html as text/html,
            // .wasm as application/wasm, .txt as text/plain.
            Assert.Equal(new Dictionary<string, string> { ["web/v2/index.html"] = "text/html", ["web/v2/js/app.wasm"] = "application/wasm", ["web/v2/notes.txt"] = "text/plain" }, found);
            Assert.Equal("content of notes.txt", await blobs.GetContainerReference(container).GetBlockBlobReference("web/v2/notes.txt").DownloadTextAsync());
        }

        [Theory]
        [InlineData("container", "ab", "Container name must be between 3 and 63 symbols length.")]
        public async Task BlobRejectsBadContainerSetting(string name, string value, string message)
        {
            var context = new DeploymentContext();
            context.Artifacts.Add(AwsDeploymentTests.Artifact("notes.txt", ArtifactType.File));
            var settings = new Dictionary<string, string> { [name] = value };

            // ThrowsAnyAsync also accepts derived exception types, and StartsWith allows extra
            // text after the message.
            var error = await Assert.ThrowsAnyAsync<Exception>(() => Deploy("AzureBlob", context, settings));
            Assert.StartsWith(message, error.Message);
        }

        private static DeploymentContext CloudServiceContext()
        {
            // A fresh BuildVersion gives each run its own package path, which shows up in
            // PackageUrl.
            var context = new DeploymentContext { ProjectSlug = "shop", BuildVersion = "1.0." + Guid.NewGuid().ToString("N") };
            // Web.Mode names the Web role's Mode setting, while plain Mode and Size apply to any
            // role that has a setting of that name.
            context.EnvironmentVariables["Web.Mode"] = "live";
            context.EnvironmentVariables["Mode"] = "any";
            context.EnvironmentVariables["Size"] = "2";
            context.Artifacts.Add(AwsDeploymentTests.Artifact("Shop.cspkg", ArtifactType.AzureCloudService));
            var config = AwsDeploymentTests.Artifact("Shop.Cloud.cscfg", ArtifactType.AzureCloudServiceConfig);
            System.IO.File.WriteAllText(config.LocalPath, "<ServiceConfiguration xmlns=\"http://schemas.microsoft.com/ServiceHosting/2008/10/ServiceConfiguration\">" +
                "<Role name=\"Web\"><ConfigurationSettings><Setting name=\"Mode\" value=\"test\" /><Setting name=\"Size\" value=\"1\" /><Setting name=\"Other\" value=\"o\" /></ConfigurationSettings></Role>" +
                "<Role name=\"Worker\"><ConfigurationSettings><Setting name=\"Mode\" value=\"test\" /></ConfigurationSettings></Role></ServiceConfiguration>");
            context.Artifacts.Add(config);
            return context;
        }

        /// <summary>
        /// Label and Configuration are sent base64-encoded in UTF-8, so they are decoded before
        /// comparing.
        /// </summary>
        private static string Decode(XElement parameters, string name)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(parameters.Element(Ns + name).Value));
        }

        [Fact]
        public async Task CloudServiceCreatesThenUpgradesDeploymentWithFilledConfiguration()
        {
            var url = $"http://127.0.0.1:{LocalCloudServers.FreePort()}";
            using (var management = new AzureManagementServer(url + "/", "shop-svc"))
            using (var rsa = RSA.Create(2048))
            {
                // Process-wide, pointing the provider at the local management server.
                Environment.SetEnvironmentVariable("LANDEDEX_AZURE_MANAGEMENT_URL", url);
                // A one-day self-signed certificate, exported as PFX and base64-encoded for the
                // subscription_certificate setting.
                var certificate = new CertificateRequest("CN=test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
                var settings = new Dictionary<string, string>
                {
                    ["subscription_id"] = "sub1", ["service"] = "shop-svc", ["slot"] = "staging", ["target_profile"] = "Cloud",
                    ["storage_container_name"] = container, ["subscription_certificate"] = Convert.ToBase64String(certificate.Export(X509ContentType.Pfx))
                };
                var context = CloudServiceContext();

                await Deploy("AzureCS", context, new Dictionary<string, string>(settings));
                await Deploy("AzureCS", context, new Dictionary<string, string>(settings) { ["deployment_label"] = "second" });

                // The first deploy looks up the service, reads the Production and Staging slots,
                // creates the deployment in Staging by POST, and polls operation op1. The
                // lower-case slot setting appears in the path as Staging.
                Assert.Equal(new[]
                {
                    "GET /sub1/services/hostedservices/shop-svc", "GET /sub1/services/hostedservices/shop-svc/deploymentslots/Production",
                    "GET /sub1/services/hostedservices/shop-svc/deploymentslots/Staging", "POST /sub1/services/hostedservices/shop-svc/deploymentslots/Staging",
                    "GET /sub1/operations/op1"
                }, management.Requests.Take(5));
                // ^2 is the second-to-last request: the second deploy found the Staging deployment
                // and upgraded it.
                Assert.Equal("POST /sub1/services/hostedservices/shop-svc/deploymentslots/Staging/?comp=upgrade", management.Requests[^2]);
                var upgrade = management.Deployments["shop-svc/Staging"];
                Assert.Equal("UpgradeDeployment", upgrade.Name.LocalName);
                Assert.Equal("Auto", upgrade.Element(Ns + "Mode").Value);
                Assert.Equal("second", Decode(upgrade, "Label"));
                Assert.Equal($"{string.Format(Environment.GetEnvironmentVariable("LANDEDEX_AZURE_BLOB_ENDPOINT"), LocalCloudServers.AzuriteAccount)}/{container}/shop/{context.BuildVersion}/Shop.cspkg", upgrade.Element(Ns + "PackageUrl").Value);
                var settingValues = XDocument.Parse(Decode(upgrade, "Configuration")).Descendants().Where(e => e.Name.LocalName == "Setting").Select(e => e.Attribute("value").Value);
                // Worked through the cscfg, Web's Mode becomes live because Web.Mode comes ahead
                // of plain Mode. Size becomes 2, Other keeps o, and Worker's Mode takes the plain
                // value any.
                Assert.Equal(new[] { "live", "2", "o", "any" }, settingValues);
                // A null prefix lists everything, and the container holds no blobs after both
                // deployments.
                Assert.Empty(await List(null));
            }
        }

        [Fact]
        public async Task CloudServiceNeedsTheTargetProfileConfiguration()
        {
            var context = CloudServiceContext();

            // Only Shop.Cloud.cscfg is present, so no configuration matches the Local profile.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Deploy("AzureCS", context, new Dictionary<string, string> { ["target_profile"] = "Local" }));
            Assert.Equal("Azure Cloud Service configuration for \"Local\" target profile not found.", error.Message);
        }
    }
}
