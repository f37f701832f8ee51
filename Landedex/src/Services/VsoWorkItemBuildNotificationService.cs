/*
 * Talks to the Azure DevOps work item REST API of an account. The static Send builds a client
 * through GetClient with Basic credentials, requests one work item relative to the account's API
 * base address and parses the JSON reply. It throws when the request returns a non-success status.
 */
using System;
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using Landedex.Models;
using System.Threading.Tasks;
using Landedex.Entities;

namespace Landedex.Services
{
    public class VsoWorkItemBuildNotificationService : IBuildNotificationService
    {
        /// <summary>
        /// {0} takes the account name; GetClient uses the result as the client's base address.
        /// </summary>
        private static string AccountApiUrl = "https://{0}.visualstudio.com/DefaultCollection/_apis/";

        public async Task SendNotification(Account account, NotificationSettings notificationSettings, object data)
        {
            await Task.Delay(0);
        }

        public static async Task Send(string account, string username, string password, string room, string template, object data)
        {
            using (HttpClient client = GetClient(account, username, password))
            {
                HttpResponseMessage listRes = await client.GetAsync("wit/WorkItems/3");
                if (!listRes.IsSuccessStatusCode)
                {
                    throw new Exception(string.Format("Cannot get the list of Team Rooms: {0}", listRes.StatusCode));
                }

                // The reply is parsed as JSON and then discarded, so a body that cannot be read
                // still raises an exception.
                await listRes.Content.ReadAsAsync<Newtonsoft.Json.Linq.JToken>();
            }
        }

        /// <summary>
        /// Basic credentials are username:password, encoded as ASCII and then Base64, and the
        /// client accepts JSON; callers dispose the returned client.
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
