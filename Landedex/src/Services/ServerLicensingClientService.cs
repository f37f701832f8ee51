/*
 * Works out and enforces the server license, which is kept as signed license data in system
 * settings. The data is fetched from the licensing server by license id, or supplied directly.
 * DecodeLicense checks an RSA/SHA-1 signature over the JSON part before deserializing it.
 * CheckLicense uses the built-in license when no id is set. Otherwise it decodes the stored data,
 * re-fetches after the renewal date at most once an hour per process, and rejects expired licenses
 * or too many users. ActivateServer sends the RSA-encrypted email and OS description to the
 * licensing server.
 */
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Utilities;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public class ServerLicensingClientService : IServerLicensingClientService
	{
		private readonly string LICENSE_SERVER_URL = "https://licensing.example/";
		/// <summary>
		/// Timeout for every request made through GetClient, not only license fetches.
		/// </summary>
		private readonly int FETCH_LICENSE_TIMEOUT_SECONDS = 5;
		private readonly string LICENSE_PUBLIC_KEY =
			"";
		/// <summary>
		/// Static, so the one-hour renewal throttle is shared by all instances in the process.
		/// </summary>
		private static DateTimeOffset? _lastFetched;
		private Repositories.IUserRepository userRepository;
		private ISystemSettingsService systemSettings;

		public ServerLicensingClientService(ISystemSettingsService systemSettings, Repositories.IUserRepository userRepository)
		{
			this.systemSettings = systemSettings;
			this.userRepository = userRepository;
		}

		public string GetLandeDexVersion()
		{
			// Returns only the first three version components (major.minor.build).
			return typeof(ServerLicensingClientService).Assembly.GetName().Version.ToString(3);
		}

		/// <summary>
		/// Throws InvalidOperationException when the license is expired or the user count exceeds
		/// the licensed number. Otherwise it completes silently, sometimes after refreshing stored
		/// license data.
		/// </summary>
		public async Task CheckLicense()
		{
			ServerLicenseModel license = null;
			var clientSettings = this.systemSettings.GetServerLicensingClientSettings();
			var licenseId = clientSettings.ServerLicenseId;

			if (string.IsNullOrEmpty(licenseId))
			{
				// The built-in license is never null, so the stored-data, renewal and expiry steps
				// are skipped and only the user limit is checked.
				license = GetBuiltinLicense();
			}

			if (license == null)
			{
				var licenseData = clientSettings.ServerLicenseData;

				if (string.IsNullOrEmpty(licenseData))
				{
					licenseData = await FetchLicenseData(licenseId);

					if (!string.IsNullOrEmpty(licenseData))
					{
						license = DecodeLicense(licenseData);
						clientSettings.ServerLicenseData = licenseData;
						this.systemSettings.UpdateServerLicensingClientSettings(clientSettings);
					}
				}

				license = DecodeLicense(licenseData);

				// A license past its renewal date stays in use while a fresh copy is requested
				// from the server.
				if (license.RenewalDate.HasValue && DateTime.UtcNow >= license.RenewalDate.Value)
				{
					if (!_lastFetched.HasValue || (DateTime.UtcNow - _lastFetched.Value).TotalHours >= 1)
					{
						try
						{
							// Set before the request, so a failed renewal also waits an hour
							// before the next try.
							_lastFetched = DateTime.UtcNow;
							licenseData = await FetchLicenseData(licenseId);

							if (!string.IsNullOrEmpty(licenseData))
							{
								license = DecodeLicense(licenseData);
								clientSettings.ServerLicenseData = licenseData;
								this.systemSettings.UpdateServerLicensingClientSettings(clientSettings);
							}
						}
						catch (Exception ex)
						{
							// Renewal failures are only traced, and the previously decoded license
							// stays in force.
							Trace.TraceError("Error renewing the license: {0}", ex.ToString());
						}
					}
				}

				UpdateLicenseExpirationStatus(license);

				if (license.PlanStatus == "expired")
				{
					throw new InvalidOperationException("LandeDex license has expired.");
				}
			}

			var userCount = this.userRepository.GetAll().Count();

			// -1 means unlimited. With UsersNumber 10, eleven users throw and ten pass.
			if (license.UsersNumber != -1 && userCount > license.UsersNumber)
			{
				throw new InvalidOperationException($"The number of users ({userCount}) in the system exceeds the maximum allowed by your LandeDex license ({license.UsersNumber}). Please consider upgrading LandeDex license.");
			}
		}

		/// <summary>
		/// Reads only stored data and never calls the server. Returns null when a license id is set
		/// but no data has been stored.
		/// </summary>
		public ServerLicenseModel GetLicenseSettings()
		{
			var clientSettings = this.systemSettings.GetServerLicensingClientSettings();
			if (string.IsNullOrEmpty(clientSettings.ServerLicenseId))
			{
				return GetBuiltinLicense();
			}

			var licenseData = clientSettings.ServerLicenseData;

			if (string.IsNullOrEmpty(licenseData))
			{
				return null;
			}

			var license = DecodeLicense(licenseData);

			UpdateLicenseExpirationStatus(license);

			return license;
		}

		public async Task<ServerLicenseModel> UpdateLicenseId(string licenseId)
		{
			var licenseData = await FetchLicenseData(licenseId);
			var license = DecodeLicense(licenseData);

			var clientSettings = this.systemSettings.GetServerLicensingClientSettings();
			// Stores the id taken from the signed license data, not the argument, so settings
			// always match the decoded license.
			clientSettings.ServerLicenseId = license.LicenseId;
			clientSettings.ServerLicenseData = licenseData;
			this.systemSettings.UpdateServerLicensingClientSettings(clientSettings);

			return license;
		}

		/// <summary>
		/// Verifies the pasted data before anything is saved. An invalid signature or bad base64
		/// throws, leaving settings unchanged.
		/// </summary>
		public ServerLicenseModel UpdateLicenseData(string licenseData)
		{
			var license = DecodeLicense(licenseData);

			var clientSettings = this.systemSettings.GetServerLicensingClientSettings();
			clientSettings.ServerLicenseId = license.LicenseId;
			clientSettings.ServerLicenseData = licenseData;
			this.systemSettings.UpdateServerLicensingClientSettings(clientSettings);

			return license;
		}

		/// <summary>
		/// Changes the model in place: at or after ExpirationDate the status becomes "expired", and
		/// otherwise the decoded status is kept.
		/// </summary>
		private void UpdateLicenseExpirationStatus(ServerLicenseModel license)
		{
			if (license.ExpirationDate.HasValue && DateTime.UtcNow >= license.ExpirationDate.Value)
			{
				license.PlanStatus = "expired";
			}
		}

		private ServerLicenseModel DecodeLicense(string licenseData)
		{
			// The trimmed base64 decodes to UTF-8 text with the JSON on the first line and a
			// base64 signature on the second. Data without a newline throws when the second part
			// is read.
			var parts = Encoding.UTF8.GetString(Convert.FromBase64String(licenseData.Trim())).Split('\n');
			string data = parts[0];
			string signature = parts[1];

			var rsa = new RSACryptoServiceProvider();
			rsa.FromXmlStringCore(Encoding.UTF8.GetString(Convert.FromBase64String(LICENSE_PUBLIC_KEY)));

			// The signature covers the exact UTF-8 bytes of the JSON line and is checked with
			// SHA-1 against the embedded public key.
			if (!rsa.VerifyData(Encoding.UTF8.GetBytes(data), SHA1.Create(), Convert.FromBase64String(signature)))
			{
				throw new Exception("LandeDex Server license has invalid signature.");
			}

			return JsonUtility.Deserialize<ServerLicenseModel>(data);
		}

		public async Task ActivateServer(string email)
		{
			// The payload is "email\nOS details". Either part may be empty, and the newline is
			// always present.
			string activationData = "";
			if (!string.IsNullOrEmpty(email))
			{
				activationData = email;
			}

			string osDetails = "";
			try
			{
				if (RuntimeInfo.IsLinux)
				{
					osDetails = EnvironmentUtility.GetLinuxRelease()?.PrettyName;
				}
				else if (RuntimeInfo.IsWindows)
				{
					osDetails = $"Windows {(RuntimeInfo.IsWindowsDesktop ? "10" : "Server")} build {RuntimeInfo.WindowsBuildNumber}";
				}
			}
			catch (Exception ex)
			{
				Trace.TraceError("Error getting OS details: {0}", ex.Message);
			}

			activationData = $"{activationData}\n{osDetails}";

			var rsa = new RSACryptoServiceProvider();
			rsa.FromXmlStringCore(Encoding.UTF8.GetString(Convert.FromBase64String(LICENSE_PUBLIC_KEY)));
			// Encrypts with PKCS#1 v1.5 padding (fOAEP false), so the text must fit in one RSA
			// block of the key's size.
			activationData = Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(activationData), false));

			var activationRequest = new LandeDexServerActivationRequest
			{
				Payload = activationData
			};

			using (var client = GetClient())
			{
				using (var httpResponse = await client.PostAsJsonUnchunkedAsync("api/landedex-server/activation", activationRequest, CancellationToken.None))
				{
					// Activation failures are only traced, and the method does not throw on a
					// non-success status.
					if (httpResponse.IsSuccessStatusCode)
					{
						Trace.TraceInformation("Server instance successfully activated.");
					}
					else
					{
						Trace.TraceError("Error activating server instance: {0}", httpResponse.StatusCode);
					}
				}
			}
		}

		/// <summary>
		/// Returns the response body as raw license data. A 404 throws ResourceNotFoundException
		/// and any other non-success status throws Exception.
		/// </summary>
		private async Task<string> FetchLicenseData(string licenseId)
		{
			using (var client = GetClient())
			{
				using (var response = await client.GetAsync($"api/landedex-server/license/{licenseId}"))
				{
					if (response.IsSuccessStatusCode)
					{
						return await response.Content.ReadAsStringAsync();
					}
					else if (response.StatusCode == HttpStatusCode.NotFound)
					{
						throw new ResourceNotFoundException("License not found.");
					}
					else
					{
						throw new Exception($"Error fetching license from licensing server: StatusCode={response.StatusCode}, ReasonPhrase={response.ReasonPhrase}");
					}
				}
			}
		}

		private HttpClient GetClient()
		{
			// A new client per call, disposed by the callers' using blocks. Chunked transfer
			// encoding is turned off in the default headers.
			return new HttpClient()
			{
				BaseAddress = new Uri(LICENSE_SERVER_URL),
				Timeout = TimeSpan.FromSeconds(FETCH_LICENSE_TIMEOUT_SECONDS),
				DefaultRequestHeaders =
				{
					TransferEncodingChunked = false
				}
			};
		}

		/// <summary>
		/// Fallback license: unlimited users, one organization, and no expiration or renewal date,
		/// so it never expires or triggers a fetch. IssuanceDate is the time of each call.
		/// </summary>
		private ServerLicenseModel GetBuiltinLicense()
		{
			return new ServerLicenseModel
			{
				PlanName = "Team Edition",
				PlanStatus = "active",
				UsersNumber = -1,
				OrgsNumber = 1,
				LicenseId = null,
				AccountName = null,
				IssuanceDate = DateTime.UtcNow,
				ExpirationDate = null,
				RenewalDate = null
			};
		}
	}
}
