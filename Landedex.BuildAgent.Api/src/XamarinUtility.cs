// Left out of the build: 006 Xamarin.cs is the Xamarin helper that is built.
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Web;
using System.Diagnostics;
using System.Web.Script.Serialization;
using System.Collections.Generic;

namespace Landedex.BuildAgent.Api {
    /// <summary>
    /// Lower-case members match the JSON names returned by the auth service.
    /// </summary>
    public class XamarinSession {
        public bool success { get; set;}
        public string error { get; set;}
        public XamarinSessionUser user { get; set; }
        public string token { get; set; }
    }

	/// <summary>
	/// Public fields rather than properties; both are filled when deserialising the activation
	/// response.
	/// </summary>
	public class XamarinActivationResults {
		public int usedMachines;
		public int allowedMachines;
		public ActivationResponseCode code;
		public string level;
		public string license;
		public string message;
		public string messageDetail;
	}

    public class XamarinUtility {

        const string ApiKey = "<XAMARIN_API_KEY>";

        public static XamarinSession Login(string email, string password) {
            using (var webClient = GetWebClient()) {
                // Both fields are URL-encoded so that "&" or "=" in a password cannot split the
                // form body.
                var content = String.Format("email={0}&password={1}", HttpUtility.UrlEncode(email), HttpUtility.UrlEncode(password));
                webClient.Headers["Content-Type"] = "application/x-www-form-urlencoded";
                return JsonUtility.FromJson<XamarinSession>(webClient.UploadString("https://auth.xamarin.com/api/v1/auth", "POST", content));
            }
        }

        public static string GetMachineData() {
            var xamarinSetupMandroidPath = @"C:\Program Files (x86)\MSBuild\Xamarin\Android\mandroid.exe";

            if (!File.Exists(xamarinSetupMandroidPath))
				throw new Exception(String.Format("Cannot find {0}. Looks like Xamarin tools are not installed.", xamarinSetupMandroidPath));

			var tempMachineDataFileName = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			var tempGenerateMachingDataScriptPath = Path.Combine(Path.GetTempPath(), "generate_machine_data.cmd");

            // A script left by an earlier run is removed so the file always holds the current
            // command.
            if (File.Exists(tempGenerateMachingDataScriptPath)) {
                File.Delete(tempGenerateMachingDataScriptPath);
            }
            // The script redirects mandroid's standard output into the random temp file, so the
            // machine data comes from that file rather than from the process.
            File.WriteAllText(tempGenerateMachingDataScriptPath, String.Format(@"""{0}"" --datafile > ""{1}""", xamarinSetupMandroidPath, tempMachineDataFileName));
			var process = Process.Start(new ProcessStartInfo {
				FileName = tempGenerateMachingDataScriptPath,
				UseShellExecute = false,
				CreateNoWindow = true
			});
			process.WaitForExit();

            if (process.ExitCode != 0)
				throw new Exception(String.Format("mandroid.exe exited with {0} code", process.ExitCode));

			// A zero exit code alone does not prove the data file was created, so its presence is
			// checked before reading.
			if (!File.Exists(tempMachineDataFileName))
				throw new Exception("License cannot be activated because machine data file was not generated.");

			return File.ReadAllText(tempMachineDataFileName);
        }

        public static XamarinActivationResults ActivateLicense(XamarinSession session, string machineData, string product) {
            using (var webClient = GetWebClient()) {
                // Only a case-insensitive "Android" selects "MA"; every other value, including
                // null, selects "MT".
                var projectType = "Android".Equals(product, StringComparison.OrdinalIgnoreCase) ? "MA" : "MT";
                var activationUrl = String.Format("https://activation.xamarin.com/api/studio.ashx?token={0}&guid={1}&product={2}", HttpUtility.UrlEncode(session.token), HttpUtility.UrlEncode(session.user.Guid), projectType);
                webClient.Headers["Content-Type"] = "application/x-www-form-urlencoded";
                // The machine data is posted as the raw body; the form content type is set
                // although the body is not form-encoded.
                return JsonUtility.FromJson<XamarinActivationResults>(webClient.UploadString(activationUrl, "POST", machineData));
            }
        }

        public static XamarinActivationResults DeactivateLicense(XamarinSession session, string machineData) {
            using (var webClient = GetWebClient()) {
                var deactivationUrl = String.Format("https://activation.xamarin.com/api/deactivate.ashx?token={0}&guid={1}", HttpUtility.UrlEncode(session.token), HttpUtility.UrlEncode(session.user.Guid));
                webClient.Headers["Content-Type"] = "application/x-www-form-urlencoded";
                return JsonUtility.FromJson<XamarinActivationResults>(webClient.UploadString(deactivationUrl, "POST", machineData));
            }
        }

        public static void SaveLicense(string level, byte[] licenseData, string product) {
            // A case-insensitive "Trial" level gives ".trial.licx"; any other level, including
            // null, gives ".licx".
            var fileExtension = "Trial".Equals(level, StringComparison.OrdinalIgnoreCase) ? ".trial.licx" : ".licx";
            // As with activation, only "Android" picks the Android licence path; any other product
            // is stored under the MonoTouch path.
            var licensePath = "Android".Equals(product, StringComparison.OrdinalIgnoreCase) ? 
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Mono for Android\\License\\monoandroid" + fileExtension) :
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MonoTouch\\License\\monotouch" + fileExtension);
            var licenseDirectoryPath = Path.GetDirectoryName(licensePath);
            // The licence folder may not exist on a fresh build machine; WriteAllBytes would fail
            // without it.
            if (!Directory.Exists(licenseDirectoryPath)) {
                Directory.CreateDirectory(licenseDirectoryPath);
            }
            // Overwrites any licence already stored at the same path.
            File.WriteAllBytes(licensePath, licenseData);
        }

        public static XamarinSession Logout(string token) {
            using (var webClient = GetWebClient()) {
                // The token goes into the path without encoding, so it must already be safe as a
                // URL segment.
                return JsonUtility.FromJson<XamarinSession>(webClient.UploadString("https://auth.xamarin.com/api/v1/auth/" + token, "DELETE", ""));
            }
        }

		static WebClient GetWebClient() {
			var webClient = new WebClient();
			webClient.Headers["Accept"] = "application/json";
			webClient.Headers["User-Agent"] = "LandeDex";
			// Basic auth with the API key as user name and an empty password, so the encoded text
			// is "key:" with a trailing colon.
			webClient.Headers["Authorization"] = String.Format("Basic {0}", Convert.ToBase64String(Encoding.ASCII.GetBytes(String.Format("{0}:", ApiKey))));
			return webClient;
		}
    }
}
