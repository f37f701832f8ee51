/*
 * Client for a remote licensing service. It logs a user in, gathers machine data with a locally
 * installed tool, activates or deactivates a license for that machine, writes the license file to
 * disk and logs out. Callers pass the XamarinSession returned by Login, with its token and user
 * Guid, to the activation calls, and send the text from GetMachineData as the request body. Every
 * HTTP call goes through GetWebClient for the shared JSON and authorization headers. Each reply is
 * deserialized with JsonUtility into the result types declared here.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Net;
using System.Web;
using System.IO;

namespace Landedex.BuildAgent
{
    /// <summary>
    /// Filled by deserializing the JSON reply of ActivateLicense and DeactivateLicense.
    /// </summary>
    public class XamarinActivationResults
    {
        public int usedMachines;
        public int allowedMachines;
        public ActivationResponseCode code;
        public string level;
        public string license;
        public string message;
        public string messageDetail;
    }

    /// <summary>
    /// Reply of Login and Logout. ActivateLicense and DeactivateLicense need both token and
    /// user.Guid from it.
    /// </summary>
    public class XamarinSession
    {
        public bool success { get; set; }
        public string error { get; set; }
        public XamarinSessionUser user { get; set; }
        public string token { get; set; }
    }

    public class XamarinSessionUser
    {
        public String Guid { get; set; }
        public String ParentAccountGuid { get; set; }
        public String TrackingGuid { get; set; }
        public String OrganizationName { get; set; }
        public String Email { get; set; }
        public String FirstName { get; set; }
        public String LastName { get; set; }
        public String Nickname { get; set; }
        public String TwoLetterCountry { get; set; }
        public String PhoneNumber { get; set; }
        public String Company { get; set; }
    }

    public class XamarinUtility
    {
        private const string ApiKey = "YOUR_XAMARIN_API_KEY";

        public static XamarinSession Login(string email, string password)
        {
            Trace.TraceInformation("Xamarin login for {0}", email);

            using (WebClient client = GetWebClient())
            {
                // Both values are URL-encoded so characters such as & or = in the password cannot
                // break the form body.
                var postData = String.Format("email={0}&password={1}",
                    HttpUtility.UrlEncode(email),
                    HttpUtility.UrlEncode(password));

                client.Headers["Content-Type"] = "application/x-www-form-urlencoded";
                var response = client.UploadString("https://auth.xamarin.com/api/v1/auth", "POST", postData);

                var session = JsonUtility.Deserialize<XamarinSession>(response);

                return session;
            }
        }

        public static string GetMachineData()
        {
            Trace.TraceInformation("Xamarin get machine data");

            var mandroidPath = @"C:\Program Files (x86)\MSBuild\Xamarin\Android\mandroid.exe";
            if (!File.Exists(mandroidPath))
                throw new Exception(String.Format("Cannot find {0}. Looks like Xamarin tools are not installed.", mandroidPath));

            // Output goes to a new random file in the temp folder. The mandroid call is written to
            // a .cmd script at a fixed temp path, which is deleted first if present, because the >
            // redirection needs a command shell and UseShellExecute is false.
            var outputFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            var scriptFile = Path.Combine(Path.GetTempPath(), @"generate_machine_data.cmd");
            if (File.Exists(scriptFile))
                File.Delete(scriptFile);

            File.WriteAllText(scriptFile, String.Format("\"{0}\" --datafile > \"{1}\"", mandroidPath, outputFile));

            var procInfo = new ProcessStartInfo()
            {
                FileName = scriptFile,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            var process = Process.Start(procInfo);
            // Blocks until the script ends. A nonzero exit code or a missing output file raises an
            // Exception instead of returning partial data.
            process.WaitForExit();

            if (process.ExitCode != 0)
                throw new Exception(String.Format("mandroid.exe exited with {0} code", process.ExitCode));

            if (!File.Exists(outputFile))
                throw new Exception("License cannot be activated because machine data file was not generated.");

            return File.ReadAllText(outputFile);
        }

        public static XamarinActivationResults ActivateLicense(XamarinSession session, string machineData, string product)
        {
            Trace.TraceInformation("Xamarin activate license");

            using (WebClient client = GetWebClient())
            {
                // "Android" in any letter case selects MA; any other value, including null,
                // selects MT.
                var type = "Android".Equals(product, StringComparison.OrdinalIgnoreCase) ? "MA" : "MT";

                // session.user must be set; otherwise reading its Guid throws
                // NullReferenceException before any request is sent.
                var url = String.Format("https://activation.xamarin.com/api/studio.ashx?token={0}&guid={1}&product={2}",
                    HttpUtility.UrlEncode(session.token),
                    HttpUtility.UrlEncode(session.user.Guid),
                    type);

                client.Headers["Content-Type"] = "application/x-www-form-urlencoded";
                var responseString = client.UploadString(url, "POST", machineData);

                var response = JsonUtility.Deserialize<XamarinActivationResults>(responseString);

                return response;
            }
        }

        public static XamarinActivationResults DeactivateLicense(XamarinSession session, string machineData)
        {
            Trace.TraceInformation("Xamarin deactivate license");

            using (WebClient client = GetWebClient())
            {
                // Same request shape as ActivateLicense but without a product parameter, posting
                // the same machine data.
                var url = String.Format("https://activation.xamarin.com/api/deactivate.ashx?token={0}&guid={1}",
                    HttpUtility.UrlEncode(session.token),
                    HttpUtility.UrlEncode(session.user.Guid));

                client.Headers["Content-Type"] = "application/x-www-form-urlencoded";
                var responseString = client.UploadString(url, "POST", machineData);

                var response = JsonUtility.Deserialize<XamarinActivationResults>(responseString);

                return response;
            }
        }

        public static void SaveLicense(string level, byte[] licenseData, string product)
        {
            Trace.TraceInformation("Xamarin save license");

            // Example: level "Trial" with product "Android" writes monoandroid.trial.licx under
            // the common application data folder. Any other level writes .licx, and any product
            // other than Android goes to the MonoTouch folder as monotouch plus the extension.
            var extension = "Trial".Equals(level, StringComparison.OrdinalIgnoreCase) ? ".trial.licx" : ".licx";

            var path = "Android".Equals(product, StringComparison.OrdinalIgnoreCase) ?
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Mono for Android\License\monoandroid" + extension) :
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"MonoTouch\License\monotouch" + extension);

            var folder = Path.GetDirectoryName(path);
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            // Overwrites any existing file at that path.
            File.WriteAllBytes(path, licenseData);
        }

        public static XamarinSession Logout(string token)
        {
            Trace.TraceInformation("Xamarin logout");

            using (WebClient client = GetWebClient())
            {
                // The token is appended to the path unencoded, and a DELETE request with an empty
                // body is sent.
                var response = client.UploadString("https://auth.xamarin.com/api/v1/auth/" + token, "DELETE", "");
                var session = JsonUtility.Deserialize<XamarinSession>(response);

                return session;
            }
        }

        /// <summary>
        /// Each call gets a new client, which the caller disposes with using. The Authorization
        /// header is HTTP Basic with ApiKey as the user name and an empty password, hence the
        /// trailing colon before Base64 encoding.
        /// </summary>
        private static WebClient GetWebClient()
        {
            WebClient client = new WebClient();
            client.Headers["Accept"] = "application/json";
            client.Headers["User-Agent"] = "LandeDex";
            client.Headers["Authorization"] = String.Format("Basic {0}", Convert.ToBase64String(Encoding.ASCII.GetBytes(String.Format("{0}:", ApiKey))));
            return client;
        }
    }
}
