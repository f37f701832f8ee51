/*
 * Posts build and deployment notifications to an Azure DevOps Team Room. SendNotification casts
 * the settings and passes the account, credentials, room name and template to PostMessage.
 * PostMessage first lists the account's rooms to turn the room name into a numeric id, then
 * renders the message through the template service and posts it to that room. Each of the two
 * requests uses its own client from GetClient, which carries Basic credentials and asks for JSON.
 * A failed listing or an unknown room name stops the call before anything is posted.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Landedex.Models;
using Landedex.Entities;

namespace Landedex.Services
{
    public class VsoTeamRoomBuildNotificationService : IBuildNotificationService
    {
        /// <summary>
        /// Serialized as the request body; its single content field holds the rendered text.
        /// </summary>
        public class VsoRoomMessage
        {
            public string content
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Plain text with raw URLs; the placeholders are filled by the template service from the
        /// build data.
        /// </summary>
        private static string DefaultBuildTemplate =
            "Build {{projectName}} {{buildVersion}} {{status}}: {{buildUrl}}\n" +
            "Commit #{{commitId}} by {{commitAuthor}} on {{commitDate}}: {{commitMessage}}";

        private static string DefaultDeploymentTemplate =
            "Deployment of {{build.projectName}} {{build.buildVersion}} to {{environment.name}} {{status}}: {{deploymentUrl}}";

        /// <summary>
        /// {0} is replaced by the account name to form the per-account API base address, and the
        /// relative paths used below resolve against it.
        /// </summary>
        private static string AccountApiUrl = "https://{0}.visualstudio.com/DefaultCollection/_apis/";

        private ITemplateService templateService;

        public VsoTeamRoomBuildNotificationService(ITemplateService templateService)
        {
            this.templateService = templateService;
        }

        public async Task SendNotification(Account account, NotificationSettings notificationSettings, object data)
        {
            VsoTeamRoomNotificationSettings vso = notificationSettings as VsoTeamRoomNotificationSettings;
            if (vso == null)
            {
                throw new Exception("Invalid Azure DevOps Team Room settings.");
            }

            // Password is a wrapper whose Value holds the secret and is read directly, so the
            // settings must carry a password.
            await PostMessage(vso.VsoAccount, vso.Username, vso.Password.Value, vso.Room, vso.Template, data);
        }

        public async Task PostMessage(string account, string username, string password, string room, string template, object data)
        {
            // Every path that leaves this unset throws before the message is posted.
            int roomId = 0;

            using (HttpClient client = GetClient(account, username, password))
            {
                HttpResponseMessage listRes = await client.GetAsync("chat/rooms");
                if (!listRes.IsSuccessStatusCode)
                {
                    throw new Exception(string.Format("Cannot get the list of Team Rooms: {0}", listRes.StatusCode));
                }

                var allRooms = (await listRes.Content.ReadAsAsync<Newtonsoft.Json.Linq.JToken>());
                // Rooms are matched by name ignoring case, and the first match wins, e.g. a room
                // setting of "builds" matches a room named "Builds".
                var teamRoom = allRooms["value"].FirstOrDefault(r => r.Value<string>("name").Equals(room, StringComparison.OrdinalIgnoreCase));

                if (teamRoom == null)
                {
                    throw new Exception("Team room not found: " + room);
                }

                roomId = teamRoom.Value<int>("id");
            }

            // Any data other than build data gets the deployment default.
            string defaultTemplate = (data is BuildNotificationTemplateData) ? DefaultBuildTemplate : DefaultDeploymentTemplate;
            string message = await templateService.Render(string.IsNullOrWhiteSpace(template) ? defaultTemplate : template, data);

            // A second client is built because the first one was disposed when the lookup block
            // ended.
            using (HttpClient client = GetClient(account, username, password))
            {
                var msg = new VsoRoomMessage { content = message };
                // The room id found above goes into the path, and the api-version query parameter
                // selects the REST API version.
                HttpResponseMessage sendRes = await client.PostAsJsonAsync(string.Format("chat/rooms/{0}/messages?api-version=1.0", roomId), msg);
                if (!sendRes.IsSuccessStatusCode)
                {
                    throw new Exception(string.Format("Cannot send message to a Team Room: {0}", sendRes.StatusCode));
                }
            }
        }

        /// <summary>
        /// The Basic header is username:password encoded as ASCII, where any non-ASCII character
        /// becomes '?', and then Base64; e.g. user a with password b sends "a:b" in Base64. Callers
        /// dispose the returned client.
        /// </summary>
        private static HttpClient GetClient(string account, string username, string password)
        {
            return new HttpClient
            {
                BaseAddress = new Uri(string.Format(AccountApiUrl, account)),
                DefaultRequestHeaders = {
                    Accept = { new MediaTypeWithQualityHeaderValue("application/json") },
                    Authorization = new AuthenticationHeaderValue(
                        "Basic",
                        Convert.ToBase64String(ASCIIEncoding.ASCII.GetBytes(
                        string.Format("{0}:{1}", username, password))))
                }
            };
        }
    }
}
