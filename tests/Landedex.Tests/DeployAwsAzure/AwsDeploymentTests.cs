/*
 * Tests the Amazon S3 and Elastic Beanstalk deployment providers against local servers supplied by
 * the shared `LocalCloudServers` fixture. Each test writes artifacts to a temporary folder with
 * `Artifact` and runs a provider through `Deploy`, which resolves it by key from a fresh
 * container. It then checks what the provider left in the local S3 store, what it printed, or
 * which requests the local Beanstalk server recorded. xUnit builds a new class instance for each
 * test, so each test gets its own bucket name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;
using Autofac;
using Landedex.Deploy;
using Landedex.Stubs;
using Xunit;

namespace Landedex.Tests.DeployAwsAzure
{
    /// <summary>
    /// Tests in the "cloud" collection share the `LocalCloudServers` fixture, which xUnit passes to
    /// the constructor, and they do not run in parallel with each other.
    /// </summary>
    [Collection("cloud")]
    public class AwsDeploymentTests
    {
        private readonly LocalCloudServers servers;
        private readonly AmazonS3Client s3;
        /// <summary>
        /// "b" plus 32 lowercase hex digits. The name is fixed per test, but only the tests that
        /// call `PutBucketAsync` create the bucket.
        /// </summary>
        private readonly string bucket = "b" + Guid.NewGuid().ToString("N");

        public AwsDeploymentTests(LocalCloudServers servers)
        {
            this.servers = servers;
            // Path style puts the bucket in the URL path instead of the host name, so every
            // request goes to `S3Url` as given. "key" and "secret" match the credentials `Deploy`
            // injects.
            s3 = new AmazonS3Client("key", "secret", new AmazonS3Config { ServiceURL = servers.S3Url, ForcePathStyle = true });
        }

        /// <summary>
        /// Writes the credentials into the caller's `settings` dictionary before the provider sees
        /// it. Providers are keyed by name, such as "S3" or "ElasticBeanstalk".
        /// </summary>
        private static Task Deploy(string key, DeploymentContext context, Dictionary<string, string> settings, IDeploymentConsole console = null)
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule(new Landedex.Deploy.Aws.IoC.ProvidersModule());
            using (var container = builder.Build())
            {
                settings["access_key_id"] = "key";
                settings["secret_access_key"] = "secret";
                // Without a console, output goes to a throwaway `RecordingConsole`, for tests that
                // only check results or exceptions.
                return container.ResolveKeyed<IDeploymentProvider>(key).Deploy(console ?? new RecordingConsole(), context, settings, CancellationToken.None);
            }
        }

        /// <summary>
        /// With no zip entries, writes the plain text "content of &lt;fileName&gt;", which the
        /// Beanstalk test reads back from storage. `Name` drops the extension, so "app.zip" becomes
        /// "app", the value the "artifact" filter setting matches.
        /// </summary>
        internal static DeployableArtifact Artifact(string fileName, ArtifactType type, params (string Name, string Text)[] zipEntries)
        {
            var path = Path.Combine(DeploymentProviderBase.CreateTempPath(), fileName);
            if (zipEntries.Length == 0)
                File.WriteAllText(path, "content of " + fileName);
            else
                using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                    foreach (var entry in zipEntries)
                        using (var writer = new StreamWriter(zip.CreateEntry(entry.Name).Open()))
                            writer.Write(entry.Text);
            return new DeployableArtifact { FileName = fileName, Name = Path.GetFileNameWithoutExtension(fileName), Type = type, LocalPath = path, Size = new FileInfo(path).Length };
        }

        private async Task<GetObjectResponse> Get(string key)
        {
            return await s3.GetObjectAsync(bucket, key);
        }

        [Fact]
        public async Task S3UnzipsIntoFolderWithContentTypesGzipAndHeaders()
        {
            await s3.PutBucketAsync(bucket);
            var context = new DeploymentContext();
            // The zip holds three entries, one of them in a subfolder.
            context.Artifacts.Add(Artifact("site.zip", ArtifactType.Zip, ("index.html", "<p>hi</p>"), ("css/site.css", "body{}"), ("data.json", "{}")));
            var console = new RecordingConsole();

            // The folder "/site\\v1/" is expected to become the key prefix "site/v1/". `headers`
            // takes a file pattern line followed by indented header lines. The glob matches only
            // css/site.css.
            await Deploy("S3", context, new Dictionary<string, string>
            {
                ["bucket"] = bucket, ["folder"] = "/site\\v1/", ["unzip"] = "true", ["set_content_type"] = "True",
                ["gzip_files"] = "**/*.css", ["headers"] = "*.html\n  Cache-Control: no-cache"
            }, console);

            var html = await Get("site/v1/index.html");
            Assert.Equal("text/html", html.Headers.ContentType);
            Assert.Equal("no-cache", html.Headers.CacheControl);
            Assert.Equal("application/json", (await Get("site/v1/data.json")).Headers.ContentType);
            var css = await Get("site/v1/css/site.css");
            Assert.Equal("gzip", css.Headers.ContentEncoding);
            // The object is stored compressed, so it must be read through gzip to get the original
            // text back.
            using (var reader = new StreamReader(new GZipStream(css.ResponseStream, CompressionMode.Decompress)))
                Assert.Equal("body{}", reader.ReadToEnd());
            // Counts the three unzipped entries, not the one zip.
            Assert.Contains("Total files uploaded:3", console.Text);
        }

        [Fact]
        public async Task S3RemovesFilesOfTheFolderAndUploadsOnlyFilteredArtifacts()
        {
            await s3.PutBucketAsync(bucket);
            // app/old.txt lies inside the target folder and should be removed. keep.txt lies
            // outside it and should stay.
            await s3.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = "app/old.txt", ContentBody = "old" });
            await s3.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = "keep.txt", ContentBody = "keep" });
            var context = new DeploymentContext();
            context.Artifacts.Add(Artifact("app.zip", ArtifactType.Zip, ("a.txt", "a")));
            context.Artifacts.Add(Artifact("notes.txt", ArtifactType.File));

            // Without "unzip", app.zip is uploaded as a single object. The "artifact" filter "app"
            // leaves notes.txt out.
            await Deploy("S3", context, new Dictionary<string, string> { ["bucket"] = bucket, ["folder"] = "app", ["remove_files"] = "true", ["artifact"] = "app" });

            var keys = (await s3.ListObjectsV2Async(new ListObjectsV2Request { BucketName = bucket })).S3Objects.Select(o => o.Key).OrderBy(k => k);
            Assert.Equal(new[] { "app/app.zip", "keep.txt" }, keys);
        }

        /// <summary>
        /// The first row has a header line with no pattern line before it. The second has a header
        /// name without a colon and value.
        /// </summary>
        [Theory]
        [InlineData("headers", "  Cache-Control: no-cache", "Incorrect custom headers configuration.")]
        [InlineData("headers", "*.txt\n  Cache-Control", "Incorrect header configuration: Cache-Control")]
        public async Task S3RejectsBadSettings(string name, string value, string message)
        {
            var context = new DeploymentContext();
            context.Artifacts.Add(Artifact("notes.txt", ArtifactType.File));
            var settings = new Dictionary<string, string> { ["bucket"] = bucket, [name] = value };

            // These settings fail before any S3 call, so no bucket is created.
            var error = await Assert.ThrowsAnyAsync<Exception>(() => Deploy("S3", context, settings));
            Assert.Equal(message, error.Message);
        }

        [Fact]
        public void ProvidersModulesAlsoKeyProvidersByTheirLowercaseSettingsNames()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule(new Landedex.Deploy.Aws.IoC.ProvidersModule());
            builder.RegisterModule(new Landedex.Deploy.BinTray.IoC.ProvidersModule());
            builder.RegisterModule(new Landedex.Deploy.NuGet.IoC.ProvidersModule());
            using (var container = builder.Build())
            {
                // Lowercase keys resolve to the same providers that the other tests reach through
                // "S3" and "ElasticBeanstalk".
                Assert.Equal(new[] { "S3DeploymentProvider", "ElasticBeanstalkDeploymentProvider", "BinTrayDeploymentProvider", "NuGetDeploymentProvider" },
                    new[] { "s3", "elasticbeanstalk", "bintray", "nuget" }.Select(key => container.ResolveKeyed<IDeploymentProvider>(key).GetType().Name));
            }
        }

        [Fact]
        public async Task ElasticBeanstalkUploadsPackageAndUpdatesEnvironment()
        {
            var storage = "elasticbeanstalk-" + bucket;
            var url = $"http://127.0.0.1:{LocalCloudServers.FreePort()}/";
            // The server is given the storage bucket it should report and the single
            // application/environment pair it knows.
            using (var beanstalk = new ElasticBeanstalkServer(url, storage, "My App/prod"))
            {
                // The AWS SDK's endpoint variable for Elastic Beanstalk sends the provider's
                // Beanstalk calls to the local server.
                Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_ELASTIC_BEANSTALK", url);
                var context = new DeploymentContext();
                context.Artifacts.Add(Artifact("web.nupkg", ArtifactType.NuGetPackage));
                // The Zip is added so the test shows that the NuGet package is the one uploaded.
                context.Artifacts.Add(Artifact("other.zip", ArtifactType.Zip, ("a.txt", "a")));

                await Deploy("ElasticBeanstalk", context, new Dictionary<string, string>
                {
                    ["application_name"] = "My App", ["environment_name"] = "prod", ["region"] = "us-east-1", ["healthcheck"] = "//status"
                });

                Assert.Equal(new[] { "DescribeEnvironments", "DescribeApplicationVersions", "CreateStorageLocation", "CreateApplicationVersion", "UpdateEnvironment" },
                    beanstalk.Requests.Select(r => r["Action"]));
                // Index 3 is CreateApplicationVersion in the order asserted above.
                var version = beanstalk.Requests[3];
                Assert.Equal(storage, version["SourceBundle.S3Bucket"]);
                // The space in "My App" becomes "-" in the key, followed by "v" and 14 digits.
                Assert.Matches(@"^My-App/AWSDeploymentArchive_My-App_v\d{14}\.nupkg$", version["SourceBundle.S3Key"]);
                var update = beanstalk.Requests[4];
                Assert.Equal(version["VersionLabel"], update["VersionLabel"]);
                // The health check "//status" reaches the environment as "/status".
                Assert.Equal("/status", update["OptionSettings.member.1.Value"]);
                Assert.Equal("Target", update["OptionsToRemove.member.1.OptionName"]);
                using (var reader = new StreamReader((await s3.GetObjectAsync(storage, version["SourceBundle.S3Key"])).ResponseStream))
                    Assert.Equal("content of web.nupkg", reader.ReadToEnd());

                // The server knows only "prod", so looking up environment "test" fails.
                var error = await Assert.ThrowsAnyAsync<Exception>(() => Deploy("ElasticBeanstalk", context, new Dictionary<string, string>
                {
                    ["application_name"] = "My App", ["environment_name"] = "test", ["region"] = "us-east-1"
                }));
                Assert.StartsWith("...did not find existing environment 'test'", error.Message);
            }
        }
    }
}
