/*
 * Sends a build or deployment result to a HipChat room as one HTML notification. SendNotification
 * checks the settings, renders the message with the template service, and posts it with a color
 * that shows whether the run passed. The message comes from the settings' own template, or from a
 * built-in default chosen by the kind of data passed in.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Services
{
    /// <summary>
    /// Posts a room notification through the HipChat REST API v2
    /// (POST {server}/v2/room/{room}/notification with a room or user token).
    /// </summary>
    public class HipChatBuildNotificationService : IBuildNotificationService
    {
        /// <summary>
        /// Request body for the notification call; PostAsJsonAsync writes the property names as
        /// they stand, so the lowercase names are the JSON field names sent.
        /// </summary>
        public class HipChatNotification
        {
            public string from { get; set; }
            public string message { get; set; }
            public string message_format { get; set; }
            public string color { get; set; }
            public bool notify { get; set; }
        }

        /// <summary>
        /// The {{...}} placeholders are filled by the template service from the build data object.
        /// </summary>
        private static string DefaultBuildTemplate =
            "<a href=\"{{buildUrl}}\">Build {{projectName}} {{buildVersion}} {{status}}</a><br/>" +
            "Commit <a href=\"{{commitUrl}}\">{{commitId}}</a> by {{commitAuthor}} on {{commitDate}}: <i>{{commitMessage}}</i>";

        /// <summary>
        /// Deployment data is reached through nested values, such as build.projectName and
        /// environment.name.
        /// </summary>
        private static string DefaultDeploymentTemplate =
            "<a href=\"{{deploymentUrl}}\">Deployment of {{build.projectName}} {{build.buildVersion}} to {{environment.name}} {{status}}</a>";

        private ITemplateService templateService;

        public HipChatBuildNotificationService(ITemplateService templateService)
        {
            this.templateService = templateService;
        }

        public async Task SendNotification(Account account, NotificationSettings notificationSettings, object data)
        {
            // Any other settings type is rejected before anything is sent.
            HipChatNotificationSettings hipChat = notificationSettings as HipChatNotificationSettings;
            if (hipChat == null)
            {
                throw new Exception("Invalid HipChat settings.");
            }

            // Server URL, token and room are all required; a missing token object is checked
            // before its Value is read.
            if (string.IsNullOrEmpty(hipChat.ServerUrl) || hipChat.AuthToken == null || string.IsNullOrEmpty(hipChat.AuthToken.Value) || string.IsNullOrEmpty(hipChat.Room))
            {
                throw new ArgumentNullException("notificationSettings", "HipChat server URL, authentication token and room are required.");
            }

            BuildNotificationTemplateData buildData = data as BuildNotificationTemplateData;
            // The data must be build or deployment template data; for anything else, including
            // null, this cast or the Passed read throws.
            bool passed = buildData != null ? buildData.Passed : ((DeploymentNotificationTemplateData)data).Passed;
            string defaultTemplate = buildData != null ? DefaultBuildTemplate : DefaultDeploymentTemplate;
            // A template that is empty or only whitespace falls back to the default for the data
            // kind.
            string message = await templateService.Render(string.IsNullOrWhiteSpace(hipChat.Template) ? defaultTemplate : hipChat.Template, data);

            using (HttpClient http = new HttpClient())
            {
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", hipChat.AuthToken.Value);
                // Example: server "srv/" and room "Build Room" give
                // "srv/v2/room/Build%20Room/notification".
                string url = string.Format("{0}/v2/room/{1}/notification", hipChat.ServerUrl.TrimEnd('/'), Uri.EscapeDataString(hipChat.Room));
                HttpResponseMessage res = await http.PostAsJsonAsync(url, new HipChatNotification
                {
                    from = string.IsNullOrEmpty(hipChat.From) ? "LandeDex CI" : hipChat.From,
                    message = message,
                    message_format = "html",
                    color = passed ? "green" : "red",
                    notify = true
                });
                // Any non-success status throws, with the response body in the message.
                if (!res.IsSuccessStatusCode)
                {
                    throw new Exception("Error sending HipChat message: " + await res.Content.ReadAsStringAsync());
                }
            }
        }
    }
}
