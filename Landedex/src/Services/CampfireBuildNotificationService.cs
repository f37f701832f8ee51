/*
 * Sends a build or deployment notification as one text message to a Campfire room.
 * SendNotification checks that the settings are Campfire settings with an account, a token and a
 * room. It renders the room's own template, or a default chosen by the type of the data, through
 * the template service. It then posts the result as JSON to the account's speak endpoint with
 * basic authentication. A response that is not a success becomes an exception carrying the
 * response body, and the two nested classes only shape that request body.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Services
{
    /// <summary>
    /// Speaks a text message into a room through the Campfire API
    /// (POST https://{account}.campfirenow.com/room/{room}/speak.json, basic auth "token:X").
    /// </summary>
    public class CampfireBuildNotificationService : IBuildNotificationService
    {
        /// <summary>
        /// Inner object of the request body; SendNotification sets type to "TextMessage" and body
        /// to the rendered text.
        /// </summary>
        public class CampfireMessage
        {
            public string type { get; set; }
            public string body { get; set; }
        }

        /// <summary>
        /// Outer wrapper, so the posted JSON nests the message object under its message property.
        /// </summary>
        public class CampfireSpeak
        {
            public CampfireMessage message { get; set; }
        }

        /// <summary>
        /// Default for build data, used only when the settings carry no template with non-blank
        /// text.
        /// </summary>
        private static string DefaultBuildTemplate =
            "Build {{&projectName}} {{buildVersion}} {{status}}: {{buildUrl}}\n" +
            "Commit {{commitId}} by {{&commitAuthor}} on {{commitDate}}: {{&commitMessage}}";

        /// <summary>
        /// Default for any data that is not BuildNotificationTemplateData; its placeholders reach
        /// into the nested build and environment objects.
        /// </summary>
        private static string DefaultDeploymentTemplate =
            "Deployment of {{&build.projectName}} {{build.buildVersion}} to {{&environment.name}} {{status}}: {{deploymentUrl}}";

        /// <summary>
        /// {0} is the account subdomain; the trailing slash lets the relative speak path resolve
        /// under the account root.
        /// </summary>
        private static string AccountUrl = "https://{0}.campfirenow.com/";

        private ITemplateService templateService;

        public CampfireBuildNotificationService(ITemplateService templateService)
        {
            this.templateService = templateService;
        }

        public async Task SendNotification(Account account, NotificationSettings notificationSettings, object data)
        {
            // Any other settings type, or null, gives null here and is rejected.
            CampfireNotificationSettings campfire = notificationSettings as CampfireNotificationSettings;
            if (campfire == null)
            {
                throw new Exception("Invalid Campfire settings.");
            }

            // All three values must be non-empty before any rendering or network call happens.
            if (string.IsNullOrEmpty(campfire.Account) || campfire.AuthToken == null || string.IsNullOrEmpty(campfire.AuthToken.Value) || string.IsNullOrEmpty(campfire.Room))
            {
                throw new ArgumentNullException("notificationSettings", "Campfire account, authentication token and room are required.");
            }

            // A type test picks the default: build data gets the build template and everything
            // else gets the deployment one.
            string defaultTemplate = data is BuildNotificationTemplateData ? DefaultBuildTemplate : DefaultDeploymentTemplate;
            // A template that is null, empty or only whitespace falls back to the default chosen
            // above.
            string message = await templateService.Render(string.IsNullOrWhiteSpace(campfire.Template) ? defaultTemplate : campfire.Template, data);

            // The client and its connection live only for this one request.
            using (HttpClient http = new HttpClient { BaseAddress = new Uri(string.Format(AccountUrl, campfire.Account)) })
            {
                // Basic auth with the token as user name and the literal "X" as password, UTF-8
                // encoded and then Base64.
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(campfire.AuthToken.Value + ":X")));
                // The room is escaped so that a name with spaces or slashes stays one path
                // segment; for example "dev ops" becomes room/dev%20ops/speak.json.
                HttpResponseMessage res = await http.PostAsJsonAsync(string.Format("room/{0}/speak.json", Uri.EscapeDataString(campfire.Room)),
                    new CampfireSpeak { message = new CampfireMessage { type = "TextMessage", body = message } });
                // A failure surfaces as an exception;
                // DeploymentService.SendDeploymentNotifications catches it and keeps it as a
                // deployment message.
                if (!res.IsSuccessStatusCode)
                {
                    throw new Exception("Error sending Campfire message: " + await res.Content.ReadAsStringAsync());
                }
            }
        }
    }
}
