/*
 * Sends build and deployment notifications to Slack. SendNotification checks that the settings are
 * Slack settings and passes the webhook URL, token, channel and template to PostMessage.
 * PostMessage renders the message text through the template service, falling back to a built-in
 * build or deployment template, and wraps the text in a single colored attachment. When a webhook
 * URL is set, the message is posted there as JSON; otherwise it goes to the chat.postMessage API
 * as a form with the token. A failure on either route becomes an exception that carries Slack's
 * error text.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;
using Newtonsoft.Json.Linq;

namespace Landedex.Services
{
    public class SlackBuildNotificationService : IBuildNotificationService
    {
        /// <summary>
        /// Property names are lower case with underscores so that serialization produces the
        /// attachment field names Slack reads.
        /// </summary>
        public class SlackMessageAttachment
        {
            public string fallback { get; set; }
            public string color { get; set; }
            public string text { get; set; }
            /// <summary>
            /// Lists the fields Slack should parse as markdown; PostMessage sets it to the text
            /// field only.
            /// </summary>
            public string[] mrkdwn_in { get; set; }
        }

        public class SlackMessage
        {
            public string username { get; set; }
            public string icon_url { get; set; }
            public SlackMessageAttachment[] attachments { get; set; }
            /// <summary>
            /// Also sent on webhook posts, where it may be null because only the token route
            /// requires a channel.
            /// </summary>
            public string channel { get; set; }
        }

        /// <summary>
        /// Uses Slack link syntax &lt;url|label&gt; and underscores for italics; the &amp; form, in
        /// Mustache syntax, renders the free-text fields without HTML escaping.
        /// </summary>
        private static string DefaultBuildTemplate =
            "<{{buildUrl}}|Build {{&projectName}} {{buildVersion}} {{status}}>\n" +
            "Commit <{{commitUrl}}|{{commitId}}> by {{&commitAuthor}} on {{commitDate}}: _{{&commitMessage}}_";

        /// <summary>
        /// Chosen whenever the data is not build data; it reads nested build and environment fields
        /// of the deployment data.
        /// </summary>
        private static string DefaultDeploymentTemplate =
            "<{{deploymentUrl}}|Deployment of {{build.projectName}} {{build.buildVersion}} to {{environment.name}} {{status}}>";

        private ITemplateService templateService;

        public SlackBuildNotificationService(ITemplateService templateService)
        {
            this.templateService = templateService;
        }

        public async Task SendNotification(Account account, NotificationSettings notificationSettings, object data)
        {
            // A null settings object or another settings type stops here with a generic exception
            // and never reaches PostMessage.
            SlackNotificationSettings slack = notificationSettings as SlackNotificationSettings;
            if (slack == null)
            {
                throw new Exception("Invalid Slack settings.");
            }

            // AuthToken is a wrapper whose Value holds the secret; a missing wrapper becomes a
            // null token, which sends PostMessage down the webhook route or into its argument
            // check.
            await PostMessage(
                slack.IncomingWebhookUrl,
                slack.AuthToken == null ? null : slack.AuthToken.Value,
                slack.Channel,
                slack.Template,
                data);
        }

        public async Task PostMessage(string incomingWebhookUrl, string authToken, string channel, string template, object data)
        {
            // At least one delivery route must exist; when both are set, the webhook URL wins, as
            // the branch below shows.
            if (string.IsNullOrEmpty(incomingWebhookUrl) && string.IsNullOrEmpty(authToken))
            {
                throw new ArgumentNullException("Either incoming webhook URL or Slack authentication token is required.");
            }

            // The token route needs an explicit channel, while webhook posts can go without one.
            if (!string.IsNullOrEmpty(authToken) && string.IsNullOrEmpty(channel))
            {
                throw new ArgumentNullException("Slack channel is not specified.");
            }


            BuildNotificationTemplateData buildNotificationTemplateData = data as BuildNotificationTemplateData;
            DeploymentNotificationTemplateData deploymentNotificationTemplateData = data as DeploymentNotificationTemplateData;

            string defaultTemplate = buildNotificationTemplateData != null ? DefaultBuildTemplate : DefaultDeploymentTemplate;
            // Anything that is not build data is treated as deployment data here; Passed later
            // picks the attachment color, green when true and red-orange otherwise.
            bool passed = buildNotificationTemplateData != null ? buildNotificationTemplateData.Passed : deploymentNotificationTemplateData.Passed;

            // A blank or whitespace-only template means the default, e.g. a template of "  " with
            // build data renders DefaultBuildTemplate.
            string message = await templateService.Render(string.IsNullOrWhiteSpace(template) ? defaultTemplate : template, data);
            string icon = "https://ci.landedex.com/assets/images/landedex-blue-144.png";
            string username = "LandeDex CI";

            // The rendered text goes into both fallback and text, so clients that cannot show
            // attachments still get the whole message.
            SlackMessageAttachment[] attachments = new[] { new SlackMessageAttachment { fallback = message, color = passed ? "#5FE35F" : "#FC5C3C", text = message, mrkdwn_in = new[] { "text" } } };

            if (!string.IsNullOrEmpty(incomingWebhookUrl))
            {
                using (HttpClient http = new HttpClient())
                {
                    // On a non-success status, the response body, which holds Slack's error text,
                    // is read into the exception.
                    HttpResponseMessage res = await http.PostAsJsonAsync(incomingWebhookUrl,
                    new SlackMessage { username = username, icon_url = icon, attachments = attachments, channel = channel });
                    if (!res.IsSuccessStatusCode)
                    {
                        string error = await res.Content.ReadAsStringAsync();
                        throw new Exception("Error sending Slack message: " + error);
                    }
                }

            }
            else if (!string.IsNullOrEmpty(authToken))
            {
                // chat.postMessage takes form fields on this route, so the attachments must be
                // passed as a JSON string, with null properties left out.
                Dictionary<string, string> content = new Dictionary<string, string> {
                    { "token", authToken },
                    { "username", username },
                    { "channel", channel },
                    { "icon_url", icon },
                    { "attachments", JsonUtility.Serialize(attachments, serializeNulls: false) },
                };

                using (HttpClient http = new HttpClient())
                {
                    HttpResponseMessage res = await http.PostAsync("https://slack.com/api/chat.postMessage", new FormUrlEncodedContent(content!));
                    // This API can answer with a success status and still report a failure in its
                    // body, so the error field of the JSON reply is checked rather than the status
                    // code.
                    string error = (await res.Content.ReadAsAsync<JToken>()).Value<string>("error");
                    if (error != null)
                    {
                        throw new Exception("Error sending Slack message: " + error);
                    }
                }
            }
        }
    }
}
