/*
 * Runs the FTP deployment provider against the local FTP, FTPS and SFTP servers described below
 * and checks both the provider's output and the uploaded files on this machine's disk. The theory
 * deploys a filtered pair of artifacts over each protocol into a fresh folder. The facts check
 * that FTPS is refused when the host is named by IP and that an unknown protocol name is rejected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Landedex.Deploy;
using Landedex.Deploy.Ftp.IoC;
using Xunit;

namespace Landedex.Tests.DeployProviders
{
    /// <summary>
    /// Needs the servers .ci/run starts: FTP on localhost:2121 and FTPS on localhost:2990 (with a trusted
    /// certificate for localhost) serving
    /// LANDEDEX_TEST_FTP_ROOT (default /tmp/landedex-ftp) as landedex/landedex, and sshd on localhost:2222
    /// with the user landedex-deploy/landedex whose home is LANDEDEX_TEST_SFTP_ROOT (default /home/landedex-deploy).
    /// </summary>
    public class FtpDeployTests
    {
        /// <summary>
        /// Uses the default only when the variable is unset.
        /// </summary>
        private static string Root(string variable, string defaultValue)
        {
            return Environment.GetEnvironmentVariable(variable) ?? defaultValue;
        }

        [Theory]
        [InlineData("ftp", "localhost:2121", "landedex", "LANDEDEX_TEST_FTP_ROOT", "/tmp/landedex-ftp", "Deploying to ftp://localhost:2121/")]
        [InlineData("ftps", "localhost:2990", "landedex", "LANDEDEX_TEST_FTP_ROOT", "/tmp/landedex-ftp", "Deploying to ftps://localhost:2990/")]
        [InlineData("SFTP", "localhost:2222", "landedex-deploy", "LANDEDEX_TEST_SFTP_ROOT", "/home/landedex-deploy", "Deploying to sftp://localhost:2222/")]
        public async Task UploadsArtifactsIntoTheFolder(string protocol, string host, string username, string rootVariable, string rootDefault, string banner)
        {
            // A new folder for each run, so earlier uploads can't satisfy the assertions.
            var folder = "site/" + Guid.NewGuid().ToString("N");
            var context = DeployTest.Context(("app.zip", ArtifactType.Zip, DeployTest.Text("app")), ("readme.txt", ArtifactType.File, DeployTest.Text("readme")));
            // The folder is given with a leading and trailing slash, but the output shows it as
            // "site/<guid>". The "artifact" filter keeps only app.zip.
            var settings = new Dictionary<string, string> { ["protocol"] = protocol, ["host"] = host, ["username"] = username, ["password"] = "landedex", ["folder"] = "/" + folder + "/", ["artifact"] = "app" };

            var output = await DeployTest.Deploy(new ProvidersModule(), "FTP", context, settings);

            Assert.Contains(banner + folder, output);
            Assert.Contains($"Uploading \"{folder}/app.zip\"...OK", output);
            // The servers run locally, so the upload can be checked directly under their root
            // folder.
            var target = Path.Combine(Root(rootVariable, rootDefault), folder);
            Assert.Equal("app", File.ReadAllText(Path.Combine(target, "app.zip")));
            Assert.False(File.Exists(Path.Combine(target, "readme.txt")));
        }

        [Fact]
        public async Task FtpsRefusesACertificateThatDoesNotNameTheHost()
        {
            var settings = new Dictionary<string, string> { ["protocol"] = "ftps", ["host"] = "127.0.0.1:2990", ["username"] = "landedex", ["password"] = "landedex", ["folder"] = "/site/", ["artifact"] = "app" };

            var ex = await Assert.ThrowsAsync<Exception>(() => DeployTest.Deploy(new ProvidersModule(), "FTP", DeployTest.Context(("app.zip", ArtifactType.Zip, DeployTest.Text("app"))), settings));
            Assert.StartsWith("Error connecting FTP server", ex.Message);
        }

        [Fact]
        public async Task UnknownProtocolFails()
        {
            // No credentials are given; the error comes from the protocol check alone.
            var ex = await Assert.ThrowsAsync<Exception>(() => DeployTest.Deploy(new ProvidersModule(), "FTP", DeployTest.Context(("a.txt", ArtifactType.File, new byte[1])), new Dictionary<string, string> { ["protocol"] = "scp", ["host"] = "localhost" }));
            Assert.Equal("Unknown protocol \"scp\"; use ftp, ftps or sftp.", ex.Message);
        }
    }
}
