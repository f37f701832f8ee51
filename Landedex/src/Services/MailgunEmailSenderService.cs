/*
 * Sends e-mail and manages mailing lists through Mailgun's HTTP API. Every public method builds a
 * relative path and a form, then calls Send. Send takes the base address from application
 * settings, and the domain and API key from the system e-mail settings, reading both on each call.
 * A status passed to Send as expected comes back to the caller instead of throwing, which turns
 * "not found" or "bad request" answers into return values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Landedex.Services
{
    /// <summary>
    /// Mailgun's v3 HTTP API over the domain of the e-mail settings: messages, and mailing lists
    /// named by their list address. The API address is the application setting
    /// "Email.MailgunApiUrl" (Mailgun documents https://api.mailgun.net).
    /// </summary>
    public class MailgunEmailSenderService : IEmailSenderService, IMailingListService
    {
        /// <summary>
        /// The name of the application setting that holds the API base address.
        /// </summary>
        public const string ApiUrlSetting = "Email.MailgunApiUrl";

        private ISystemSettingsService systemSettings;
        private IApplicationSettings appSettings;

        public MailgunEmailSenderService(ISystemSettingsService systemSettings, IApplicationSettings appSettings)
        {
            this.systemSettings = systemSettings;
            this.appSettings = appSettings;
        }

        public async Task SendEmail(string from, string to, string subject, string htmlBody, string textBody, string[] bccEmails = null, MailMessageAttachment[] attachments = null)
        {
            var form = new MultipartFormDataContent();
            form.Add(new StringContent(from), "from");
            form.Add(new StringContent(to), "to");
            // Bcc addresses are sent as one comma-separated field, and only when there is at least
            // one.
            if (bccEmails != null && bccEmails.Length > 0) form.Add(new StringContent(string.Join(",", bccEmails)), "bcc");
            form.Add(new StringContent(subject ?? ""), "subject");
            // Text and HTML parts are each sent only when non-empty, so either can be left out.
            if (!string.IsNullOrEmpty(textBody)) form.Add(new StringContent(textBody), "text");
            if (!string.IsNullOrEmpty(htmlBody)) form.Add(new StringContent(htmlBody), "html");
            foreach (var attachment in attachments ?? new MailMessageAttachment[0])
            {
                // Every attachment uses the same "attachment" field name, each with its own file
                // name.
                form.Add(new ByteArrayContent(attachment.Contents), "attachment", attachment.FileName);
            }
            // Messages are sent under the configured domain; GetSettings throws if the domain or
            // key is missing.
            await Send(HttpMethod.Post, $"v3/{Uri.EscapeDataString(GetSettings().Domain)}/messages", form, "sending email");
        }

        public async Task<bool> IsMailingListMemberSubscribed(string mailingList, string email)
        {
            // A 404 is passed as expected, so a missing member returns false instead of throwing.
            var response = await Send(HttpMethod.Get, $"v3/lists/{Uri.EscapeDataString(mailingList)}/members/{Uri.EscapeDataString(email)}", null, "reading mailing list member", HttpStatusCode.NotFound);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return false;
            }
            var member = JObject.Parse(await response.Content.ReadAsStringAsync())["member"];
            // A response with no member object also returns false.
            return member != null && (bool)member["subscribed"];
        }

        public async Task AddMailingListMember(string mailingList, string email)
        {
            // With upsert set, an existing address is updated and set as subscribed rather than
            // rejected.
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "address", email }, { "subscribed", "yes" }, { "upsert", "yes" } });
            await Send(HttpMethod.Post, $"v3/lists/{Uri.EscapeDataString(mailingList)}/members", form, "adding mailing list member");
        }

        public async Task DeleteMailingListMember(string mailingList, string email)
        {
            // Deleting a member that is not on the list is not an error.
            await Send(HttpMethod.Delete, $"v3/lists/{Uri.EscapeDataString(mailingList)}/members/{Uri.EscapeDataString(email)}", null, "deleting mailing list member", HttpStatusCode.NotFound);
        }

        public async Task<List<string>> GetMailingLists()
        {
            var lists = new List<string>();
            // Lists are read in pages of up to 100 addresses.
            var url = "v3/lists/pages?limit=100";
            while (url != null)
            {
                var response = await Send(HttpMethod.Get, url, null, "listing mailing lists");
                var page = JObject.Parse(await response.Content.ReadAsStringAsync());
                var items = page["items"] as JArray ?? new JArray();
                lists.AddRange(items.Select(i => (string)i["address"]));
                // The "next" link of the last page points to an empty page.
                var next = (string)page.SelectToken("paging.next");
                // The absolute next link is cut to its path and query without the leading slash,
                // so it resolves against the base address: "/v3/lists/pages?page=next" becomes
                // "v3/lists/pages?page=next".
                url = items.Count == 0 || next == null ? null : new Uri(next).PathAndQuery.TrimStart('/');
            }
            return lists;
        }

        public async Task SendMessageToMailingList(string fromEmail, string mailingListName, string subject, string htmlBody)
        {
            // The list address is used as the recipient, and only an HTML body is sent.
            await SendEmail(fromEmail, mailingListName, subject, htmlBody, null);
        }

        public async Task<bool> CreateMailingList(string mailingListName, string mailingListAddress)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "address", mailingListAddress }, { "name", mailingListName } });
            // A 400 answer returns false; any other error still throws.
            var response = await Send(HttpMethod.Post, "v3/lists", form, "creating mailing list", HttpStatusCode.BadRequest);
            return response.IsSuccessStatusCode;
        }

        public async Task DeleteMailingList(string mailingListAddress)
        {
            await Send(HttpMethod.Delete, $"v3/lists/{Uri.EscapeDataString(mailingListAddress)}", null, "deleting mailing list");
        }

        /// <summary>
        /// Settings are read again on every call, not cached.
        /// </summary>
        private MailgunEmailSystemSettings GetSettings()
        {
            var settings = systemSettings.GetMailgunEmailSettings();
            if (string.IsNullOrEmpty(settings.Domain) || string.IsNullOrEmpty(settings.ApiKey))
            {
                throw new InvalidOperationException("Mailgun domain and API key are not configured in email settings.");
            }
            return settings;
        }

        /// <summary>
        /// Fails on an error status, except the one given as expected.
        /// </summary>
        private async Task<HttpResponseMessage> Send(HttpMethod method, string url, HttpContent content, string action, HttpStatusCode? expectedError = null)
        {
            var apiUrl = appSettings.GetSetting(ApiUrlSetting);
            if (string.IsNullOrEmpty(apiUrl))
            {
                throw new InvalidOperationException($"Setting '{ApiUrlSetting}' is not set.");
            }
            // The added trailing slash keeps any path in the configured address when relative URLs
            // are resolved against it.
            using (var http = new HttpClient { BaseAddress = new Uri(apiUrl.TrimEnd('/') + "/") })
            {
                // Basic authentication with user "api" and the API key as password.
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes("api:" + GetSettings().ApiKey)));
                var response = await http.SendAsync(new HttpRequestMessage(method, url) { Content = content });
                // With no expected status, every error status throws.
                if (!response.IsSuccessStatusCode && response.StatusCode != expectedError)
                {
                    throw new Exception($"Mailgun error {action}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
                }
                // The body is buffered before the client is disposed, so callers can still read it
                // after Send returns.
                await response.Content.LoadIntoBufferAsync();
                return response;
            }
        }
    }
}
