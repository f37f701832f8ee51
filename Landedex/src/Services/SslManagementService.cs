/*
 * Obtains, stores and switches the server's HTTPS certificate, and as a hosted service keeps a
 * Let's Encrypt certificate renewed. RenewLetsEncryptCertificate runs the whole ACME flow: it
 * loads or creates the account key, registers the account, orders a certificate for the host of
 * the application URL and publishes the HTTP-01 challenge responses in the general settings for
 * LoadChallenges to serve. It then triggers each challenge, waits for validation, finalizes with a
 * CSR and stores the chain with its new key as a PFX. The HttpsMode setting and the two PFX files
 * under the ssl directory are the state shared by all of the methods. AcmeClient holds the
 * directory, the nonce and the account URL between requests, so one instance serves a single
 * renewal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Landedex.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Landedex.Services
{
    /// <summary>
    /// The server's HTTPS certificate: "LetsEncrypt" mode gets one from an ACME (RFC 8555)
    /// server with HTTP-01 challenges for the host of the application URL, "Custom" uses an
    /// uploaded PKCS#12 file. Certificates are kept under {System.DataDir}/ssl. The ACME server's
    /// directory is the application setting "Ssl.LetsEncryptDirectoryUrl" (Let's Encrypt documents
    /// https://acme-v02.api.letsencrypt.org/directory).
    /// </summary>
    public class SslManagementService : ISslManagementService
    {
        public const string DirectoryUrlSetting = "Ssl.LetsEncryptDirectoryUrl";
        public const string HttpsModeLetsEncrypt = "LetsEncrypt";
        public const string HttpsModeCustom = "Custom";

        /// <summary>
        /// The background loop checks every 12 hours and renews once less than 30 days remain.
        /// </summary>
        private static readonly TimeSpan RenewalCheckInterval = TimeSpan.FromHours(12);
        private static readonly TimeSpan RenewBeforeExpiry = TimeSpan.FromDays(30);

        private ISystemSettingsService systemSettings;
        private IApplicationSettings appSettings;
        /// <summary>
        /// Linked to the host's token, so either StopAsync or the host's own cancellation ends the
        /// loop.
        /// </summary>
        private CancellationTokenSource renewal;

        public SslManagementService(ISystemSettingsService systemSettings, IApplicationSettings appSettings)
        {
            this.systemSettings = systemSettings;
            this.appSettings = appSettings;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            renewal = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var token = renewal.Token;
            // The loop is started without being awaited, so StartAsync returns at once, and the
            // first check runs immediately rather than after an interval.
            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        var settings = systemSettings.GetGeneralSettings();
                        // Renewal also runs when the PFX file is missing; a file that cannot be
                        // opened with the stored password throws and is logged below.
                        if (settings.HttpsMode == HttpsModeLetsEncrypt && !IsValidFor(LetsEncryptCertificatePath, settings.LetsEncryptCertificatePassword, RenewBeforeExpiry))
                        {
                            Trace.TraceInformation(await RenewLetsEncryptCertificate());
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are only logged, so a failed renewal is retried on the next
                        // check.
                        Trace.TraceError("Error renewing Let's Encrypt certificate: {0}", ex.Message);
                    }
                    // The empty continuation turns a cancelled delay into a normal completion, so
                    // the loop leaves through its condition without throwing.
                    await Task.Delay(RenewalCheckInterval, token).ContinueWith(t => { });
                }
            });
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            renewal?.Cancel();
            return Task.CompletedTask;
        }

        public async Task<string> RenewLetsEncryptCertificate()
        {
            var settings = systemSettings.GetGeneralSettings();
            if (string.IsNullOrEmpty(settings.ApplicationUrl))
            {
                throw new BusinessLogicException("Application URL must be set to get a certificate for it.");
            }
            var host = new Uri(settings.ApplicationUrl).Host;
            var directoryUrl = appSettings.GetSetting(DirectoryUrlSetting);
            if (string.IsNullOrEmpty(directoryUrl))
            {
                throw new InvalidOperationException($"Setting '{DirectoryUrlSetting}' is not set.");
            }

            using (var accountKey = ECDsa.Create())
            {
                if (string.IsNullOrEmpty(settings.LetsEncryptAccountCertificate))
                {
                    // A new P-256 account key is saved before any ACME call, so a renewal that
                    // fails later reuses the same account.
                    accountKey.GenerateKey(ECCurve.NamedCurves.nistP256);
                    settings.LetsEncryptAccountCertificate = accountKey.ExportECPrivateKeyPem();
                    systemSettings.UpdateGeneralSettings(settings);
                }
                else
                {
                    accountKey.ImportFromPem(settings.LetsEncryptAccountCertificate);
                }

                var acme = new AcmeClient(directoryUrl, accountKey);
                await acme.Init();
                // For a key that is already registered, this call returns the existing account; on
                // success AcmeClient keeps its Location as the kid of every later request.
                await acme.Post("newAccount", new JObject
                {
                    ["termsOfServiceAgreed"] = true,
                    ["contact"] = string.IsNullOrEmpty(settings.LetsEncryptAccountEmail) ? new JArray() : new JArray("mailto:" + settings.LetsEncryptAccountEmail)
                });

                var order = await acme.Post("newOrder", new JObject { ["identifiers"] = new JArray(new JObject { ["type"] = "dns", ["value"] = host }) });
                // Read straight away, because every later request overwrites Location.
                var orderUrl = acme.Location;
                var challenges = new List<LetsEncryptChallenge>();
                var pending = new List<(string Authorization, string Challenge)>();
                foreach (var authorizationUrl in order["authorizations"].Values<string>())
                {
                    var authorization = await acme.PostAsGet(authorizationUrl);
                    // Authorizations the ACME server already considers valid need no challenge.
                    if ((string)authorization["status"] == "valid") continue;
                    var challenge = authorization["challenges"].First(c => (string)c["type"] == "http-01");
                    // The key authorization is the token, a dot, and the account key's JWK
                    // thumbprint.
                    challenges.Add(new LetsEncryptChallenge { Token = (string)challenge["token"], Response = (string)challenge["token"] + "." + acme.Thumbprint });
                    pending.Add((authorizationUrl, (string)challenge["url"]));
                }

                // The responses are served from the settings while the ACME server checks them.
                settings.LetsEncryptChallenges = JsonConvert.SerializeObject(challenges);
                // The responses must be stored before any challenge is triggered, because the ACME
                // server fetches them during validation.
                systemSettings.UpdateGeneralSettings(settings);
                try
                {
                    foreach (var p in pending)
                    {
                        // Posting an empty object tells the server to validate. Challenges are
                        // handled one at a time, each waited on until valid.
                        await acme.Post(p.Challenge, new JObject());
                        await acme.WaitForStatus(p.Authorization, "valid");
                    }

                    using (var certificateKey = RSA.Create(2048))
                    {
                        // The certificate key is a new 2048-bit RSA key; the CSR carries the host
                        // as the common name and as a DNS subject alternative name.
                        var request = new CertificateRequest(SubjectName(host, settings), certificateKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                        var names = new SubjectAlternativeNameBuilder();
                        names.AddDnsName(host);
                        request.CertificateExtensions.Add(names.Build());
                        // ACME expects the DER CSR in base64url.
                        await acme.Post((string)order["finalize"], new JObject { ["csr"] = AcmeClient.Base64Url(request.CreateSigningRequest()) });
                        order = await acme.WaitForStatus(orderUrl, "valid");

                        var chain = new X509Certificate2Collection();
                        // The PEM chain comes back with the end-entity certificate first, so index
                        // 0 is the one that receives the private key.
                        chain.ImportFromPem(await acme.PostAsGetText((string)order["certificate"]));
                        using (var certificate = chain[0].CopyWithPrivateKey(certificateKey))
                        {
                            chain[0] = certificate;
                            if (string.IsNullOrEmpty(settings.LetsEncryptCertificatePassword))
                            {
                                // 24 random bytes give a 32-character Base64 password, created
                                // once and then kept for later renewals.
                                settings.LetsEncryptCertificatePassword = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
                            }
                            // The export includes the intermediate certificates along with the
                            // keyed leaf.
                            WriteFile(LetsEncryptCertificatePath, chain.Export(X509ContentType.Pfx, settings.LetsEncryptCertificatePassword));
                            // This change reaches storage through the UpdateGeneralSettings call
                            // in the finally block.
                            settings.HttpsMode = HttpsModeLetsEncrypt;
                            return $"Certificate for {host} issued, valid until {certificate.NotAfter.ToUniversalTime():u}.";
                        }
                    }
                }
                finally
                {
                    // Runs on success and failure alike, so challenge responses are never left
                    // published after the flow ends.
                    settings.LetsEncryptChallenges = null;
                    systemSettings.UpdateGeneralSettings(settings);
                }
            }
        }

        /// <summary>
        /// The file must open with the custom certificate password of the settings and hold a
        /// private key.
        /// </summary>
        public Task SaveCustomCertificate(byte[] bytes)
        {
            var settings = systemSettings.GetGeneralSettings();
            try
            {
                // The upload is opened with the password already in the settings, so the password
                // has to be saved before the file is uploaded.
                using (var certificate = X509CertificateLoader.LoadPkcs12(bytes, settings.CustomCertificatePassword))
                {
                    if (!certificate.HasPrivateKey)
                    {
                        throw new BusinessLogicException("Certificate file does not contain a private key.");
                    }
                }
            }
            catch (CryptographicException ex)
            {
                // Only read errors are wrapped here; the missing-key exception above passes
                // through unchanged.
                throw new BusinessLogicException("Certificate file cannot be read with the given password: " + ex.Message);
            }
            // The file is written only after it has passed both checks.
            WriteFile(CustomCertificatePath, bytes);
            return Task.CompletedTask;
        }

        public Task<string> EnableCustomCertificate()
        {
            var settings = systemSettings.GetGeneralSettings();
            if (!File.Exists(CustomCertificatePath))
            {
                throw new BusinessLogicException("Upload a custom certificate first.");
            }
            // Opening the file first makes a wrong password throw before the mode is switched.
            using (var certificate = X509CertificateLoader.LoadPkcs12FromFile(CustomCertificatePath, settings.CustomCertificatePassword))
            {
                settings.HttpsMode = HttpsModeCustom;
                systemSettings.UpdateGeneralSettings(settings);
                return Task.FromResult($"Custom certificate {certificate.Subject} enabled, valid until {certificate.NotAfter.ToUniversalTime():u}.");
            }
        }

        public LetsEncryptChallenge[] LoadChallenges()
        {
            var challenges = systemSettings.GetGeneralSettings().LetsEncryptChallenges;
            // Returns an empty array when no challenge is pending.
            return string.IsNullOrEmpty(challenges) ? new LetsEncryptChallenge[0] : JsonConvert.DeserializeObject<LetsEncryptChallenge[]>(challenges);
        }

        public Task<string> DisableCertificate()
        {
            var settings = systemSettings.GetGeneralSettings();
            // Only the mode is cleared; both PFX files stay on disk.
            settings.HttpsMode = null;
            systemSettings.UpdateGeneralSettings(settings);
            return Task.FromResult("HTTPS certificate disabled.");
        }

        private string SslDirectory
        {
            get
            {
                var dataDir = appSettings.GetSetting(Setting.System.DataDir);
                if (string.IsNullOrEmpty(dataDir))
                {
                    throw new InvalidOperationException($"Setting '{Setting.System.DataDir}' is not set.");
                }
                // "~/data" becomes "$HOME/data/ssl"; environment variables in the path are
                // expanded after that.
                dataDir = dataDir.Replace("~/", Environment.GetEnvironmentVariable("HOME") + "/");
                return Path.Combine(Environment.ExpandEnvironmentVariables(dataDir), "ssl");
            }
        }

        private string LetsEncryptCertificatePath => Path.Combine(SslDirectory, "letsencrypt.pfx");

        private string CustomCertificatePath => Path.Combine(SslDirectory, "custom.pfx");

        private static void WriteFile(string path, byte[] bytes)
        {
            // Creates the ssl directory on first use; an existing file is overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
        }

        private static bool IsValidFor(string path, string password, TimeSpan period)
        {
            if (!File.Exists(path)) return false;
            using (var certificate = X509CertificateLoader.LoadPkcs12FromFile(path, password))
            {
                // A certificate that expires in 20 days fails a 30-day check, so renewal starts.
                return certificate.NotAfter.ToUniversalTime() - DateTime.UtcNow > period;
            }
        }

        private static X500DistinguishedName SubjectName(string host, GeneralSystemSettings settings)
        {
            var name = new X500DistinguishedNameBuilder();
            name.AddCommonName(host);
            // Each optional CSR field is added only when it is set; the common name is always
            // present.
            if (!string.IsNullOrEmpty(settings.CsrOrganization)) name.AddOrganizationName(settings.CsrOrganization);
            if (!string.IsNullOrEmpty(settings.CsrOrganizationalUnit)) name.AddOrganizationalUnitName(settings.CsrOrganizationalUnit);
            if (!string.IsNullOrEmpty(settings.CsrCountry)) name.AddCountryOrRegion(settings.CsrCountry);
            if (!string.IsNullOrEmpty(settings.CsrState)) name.AddStateOrProvinceName(settings.CsrState);
            if (!string.IsNullOrEmpty(settings.CsrCity)) name.AddLocalityName(settings.CsrCity);
            return name.Build();
        }

        /// <summary>
        /// Requests signed as ACME wants them: JWS with ES256, the account's JWK until the account
        /// URL (kid) is known, and a fresh nonce each.
        /// </summary>
        private class AcmeClient
        {
            private readonly HttpClient http = new HttpClient();
            private readonly string directoryUrl;
            private readonly ECDsa key;
            private JObject directory;
            private string nonce;
            private string kid;

            public AcmeClient(string directoryUrl, ECDsa key)
            {
                this.directoryUrl = directoryUrl;
                this.key = key;
                // Only the public point is exported, which is all the JWK needs.
                var p = key.ExportParameters(false);
                // The members are added in the order crv, kty, x, y, and the thumbprint below
                // hashes this compact text, so changing the order or the formatting changes the
                // thumbprint.
                Jwk = new JObject { ["crv"] = "P-256", ["kty"] = "EC", ["x"] = Base64Url(p.Q.X), ["y"] = Base64Url(p.Q.Y) };
                Thumbprint = Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(Jwk.ToString(Formatting.None))));
            }

            public JObject Jwk { get; }
            public string Thumbprint { get; }
            public string Location { get; private set; }

            public async Task Init()
            {
                // Init has to run before any request, because SendRaw resolves resource names and
                // newNonce from this directory.
                directory = JObject.Parse(await http.GetStringAsync(directoryUrl));
            }

            public Task<JObject> Post(string urlOrResource, JObject payload)
            {
                return Send(urlOrResource, payload.ToString(Formatting.None));
            }

            public Task<JObject> PostAsGet(string url)
            {
                // A null payload becomes an empty string in the JWS, which ACME treats as
                // POST-as-GET.
                return Send(url, null);
            }

            public async Task<string> PostAsGetText(string url)
            {
                return await (await SendRaw(url, null)).Content.ReadAsStringAsync();
            }

            public async Task<JObject> WaitForStatus(string url, string status)
            {
                for (int attempt = 0; attempt < 30; attempt++)
                {
                    var resource = await PostAsGet(url);
                    // "invalid" is final and ends the wait at once; any other status is polled
                    // again.
                    if ((string)resource["status"] == status) return resource;
                    if ((string)resource["status"] == "invalid") throw new Exception($"ACME validation failed: {resource}");
                    // Up to 30 attempts, 2 seconds apart, give about one minute before a
                    // TimeoutException.
                    await Task.Delay(TimeSpan.FromSeconds(2));
                }
                throw new TimeoutException($"ACME resource {url} did not become {status}.");
            }

            private async Task<JObject> Send(string urlOrResource, string payload)
            {
                var response = await SendRaw(urlOrResource, payload);
                var body = await response.Content.ReadAsStringAsync();
                // An empty response body becomes an empty object, so callers can index into it
                // without a null check.
                return string.IsNullOrEmpty(body) ? new JObject() : JObject.Parse(body);
            }

            private async Task<HttpResponseMessage> SendRaw(string urlOrResource, string payload)
            {
                // A known directory key such as "newOrder" is mapped to its URL; any other value
                // is used as the URL itself.
                var url = directory[urlOrResource] != null ? (string)directory[urlOrResource] : urlOrResource;
                if (nonce == null)
                {
                    // A nonce is fetched with HEAD only when no earlier response supplied one.
                    var head = await http.SendAsync(new HttpRequestMessage(HttpMethod.Head, (string)directory["newNonce"]));
                    nonce = head.Headers.GetValues("Replay-Nonce").First();
                }

                var header = new JObject { ["alg"] = "ES256", ["nonce"] = nonce, ["url"] = url };
                // Requests before the account URL is known carry the full JWK; later ones carry
                // the kid instead.
                if (kid != null) header["kid"] = kid; else header["jwk"] = Jwk;
                var protectedHeader = Base64Url(Encoding.UTF8.GetBytes(header.ToString(Formatting.None)));
                var encodedPayload = payload == null ? "" : Base64Url(Encoding.UTF8.GetBytes(payload));
                // .NET signs with ECDsa in r||s form by default, which is the form JWS ES256
                // expects.
                var signature = key.SignData(Encoding.ASCII.GetBytes(protectedHeader + "." + encodedPayload), HashAlgorithmName.SHA256);
                var jws = new JObject { ["protected"] = protectedHeader, ["payload"] = encodedPayload, ["signature"] = Base64Url(signature) };

                var content = new StringContent(jws.ToString(Formatting.None), Encoding.UTF8);
                // The constructor sets text/plain, so the content type is replaced with the JOSE
                // type.
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/jose+json");
                var response = await http.PostAsync(url, content);
                // Each response's nonce is kept for the next request; a response without one makes
                // the next request fetch a fresh nonce.
                nonce = response.Headers.TryGetValues("Replay-Nonce", out var nonces) ? nonces.First() : null;
                Location = response.Headers.Location?.ToString();
                // Only a successful newAccount sets kid.
                if (urlOrResource == "newAccount" && response.IsSuccessStatusCode)
                {
                    kid = Location;
                }
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"ACME request to {url} failed: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
                }
                return response;
            }

            public static string Base64Url(byte[] data)
            {
                // Base64 without padding and with the URL-safe characters: "ab+/==" becomes
                // "ab-_".
                return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }
    }
}
