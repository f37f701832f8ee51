/*
 * Brings up pebble, a local ACME server, and checks that the server's Let's Encrypt renewal gets a
 * certificate from it and saves it with a chain that builds. The test makes pebble's own HTTPS
 * certificate and writes it, with pebble's config, into the container's data folder. While pebble
 * runs, that certificate is trusted in the current user's root store. The LetsEncryptDirectoryUrl
 * setting is pointed at pebble and the certificate is renewed. The saved PFX is then chained
 * against the root pebble serves on its management port, and the finally block removes the trusted
 * certificate and kills pebble whatever the outcome.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Autofac;
using Landedex.Services;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace Landedex.Server.Tests.Services
{
    public class SslManagementTests : IClassFixture<ServerContainer>
    {
        readonly ServerContainer services;

        public SslManagementTests(ServerContainer services)
        {
            this.services = services;
        }

        /// <summary>
        /// Debian's ACME test server pebble, on free ports with its own HTTPS certificate trusted
        /// for the test's time (self-signed, with the key identifiers chain building looks up);
        /// it takes every challenge as valid.
        /// </summary>
        [Fact]
        public async Task LetsEncryptCertificateIsSavedWithItsChain()
        {
            // Two free ports: one for the ACME directory the server calls, one for the management
            // API that serves pebble's root.
            int acmePort = LocalServers.FreePort(), managementPort = LocalServers.FreePort();
            using var tlsKey = RSA.Create(2048);
            var tlsRequest = new CertificateRequest("CN=localhost", tlsKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var tlsNames = new SubjectAlternativeNameBuilder();
            tlsNames.AddIpAddress(IPAddress.Loopback);
            tlsRequest.CertificateExtensions.Add(tlsNames.Build());
            // Marked as a CA, so the self-signed certificate can stand as its own root in the
            // trust store.
            tlsRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            var tlsKeyId = new X509SubjectKeyIdentifierExtension(tlsRequest.PublicKey, false);
            tlsRequest.CertificateExtensions.Add(tlsKeyId);
            // An authority key identifier equal to the subject key identifier marks the
            // certificate as issued by itself.
            tlsRequest.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromSubjectKeyIdentifier(tlsKeyId));
            // Valid from five minutes ago, so small clock differences cannot make it not yet
            // valid.
            using var tls = tlsRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
            Directory.CreateDirectory(services.DataDir);
            File.WriteAllText(Path.Combine(services.DataDir, "pebble-cert.pem"), tls.ExportCertificatePem());
            File.WriteAllText(Path.Combine(services.DataDir, "pebble-key.pem"), tlsKey.ExportPkcs8PrivateKeyPem());
            // Pebble reads the certificate and key paths relative to its working directory, set to
            // the data folder below; the JSON's literal braces are doubled in the interpolated
            // string.
            File.WriteAllText(Path.Combine(services.DataDir, "pebble-config.json"), $@"{{""pebble"": {{""listenAddress"": ""127.0.0.1:{acmePort}"",
                ""managementListenAddress"": ""127.0.0.1:{managementPort}"", ""certificate"": ""pebble-cert.pem"", ""privateKey"": ""pebble-key.pem"",
                ""httpPort"": 5002, ""tlsPort"": 5001, ""ocspResponderURL"": """", ""externalAccountBindingRequired"": false}}}}");

            var start = new ProcessStartInfo("pebble", "-config pebble-config.json") { WorkingDirectory = services.DataDir, RedirectStandardOutput = true };
            // PEBBLE_VA_ALWAYS_VALID makes pebble accept every challenge, so nothing has to answer
            // on the challenge ports in the config.
            start.Environment["PEBBLE_VA_ALWAYS_VALID"] = "1";
            // Setting PEBBLE_WFE_NONCEREJECT to zero turns off pebble's rejection of a share of
            // valid nonces.
            start.Environment["PEBBLE_WFE_NONCEREJECT"] = "0";
            using var pebble = Process.Start(start);
            using var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            roots.Open(OpenFlags.ReadWrite);
            roots.Add(tls);
            try
            {
                string line;
                // Reads pebble's output until it reports that the directory is up; a null line
                // means the stream ended, which also stops the loop.
                while ((line = pebble.StandardOutput.ReadLine()) != null && !line.Contains("ACME directory available"))
                {
                }
                // The rest of the output is drained in the background, so a full pipe cannot stall
                // pebble.
                _ = pebble.StandardOutput.ReadToEndAsync();
                services.Container.Resolve<IConfiguration>()["LandeDex:Ssl:LetsEncryptDirectoryUrl"] = $"https://127.0.0.1:{acmePort}/dir";

                using var scope = services.Container.BeginLifetimeScope();
                var systemSettings = scope.Resolve<ISystemSettingsService>();
                var general = systemSettings.GetGeneralSettings();
                // The host of the application URL is the name the certificate is requested for, as
                // the "Certificate for localhost issued" result shows.
                general.ApplicationUrl = "https://localhost:8443/";
                systemSettings.UpdateGeneralSettings(general);
                Assert.StartsWith("Certificate for localhost issued", await scope.Resolve<ISslManagementService>().RenewLetsEncryptCertificate());

                var saved = X509CertificateLoader.LoadPkcs12CollectionFromFile(Path.Combine(services.DataDir, "ssl", "letsencrypt.pfx"), systemSettings.GetGeneralSettings().LetsEncryptCertificatePassword);
                using var http = new HttpClient();
                using var chain = new X509Chain();
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                // The management endpoint uses the same trusted TLS certificate, so HttpClient can
                // fetch pebble's root from it.
                chain.ChainPolicy.CustomTrustStore.Add(X509Certificate2.CreateFromPem(await http.GetStringAsync($"https://127.0.0.1:{managementPort}/roots/0")));
                chain.ChainPolicy.ExtraStore.AddRange(saved);
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                // Only pebble's root is trusted, the saved certificates are the extra store, and
                // revocation checks and downloads are off. The chain therefore builds only if the
                // PFX holds every certificate between the leaf and that root.
                chain.ChainPolicy.DisableCertificateDownloads = true;
                // The certificate with the private key is the leaf; on failure, the message lists
                // each chain status.
                Assert.True(chain.Build(saved.Single(c => c.HasPrivateKey)), string.Join(", ", chain.ChainStatus.Select(s => s.StatusInformation)));
            }
            finally
            {
                // Runs even when an assertion fails, so the certificate does not stay trusted and
                // pebble does not outlive the test.
                roots.Remove(tls);
                pebble.Kill();
            }
        }
    }
}
