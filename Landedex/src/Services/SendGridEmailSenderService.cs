/*
 * Sends mail and manages mailing-list membership through SendGrid's v3 HTTP API, where a mailing
 * list is a marketing contact list id. Each public method builds a JSON body with Newtonsoft
 * JObjects and opens its own HttpClient through CreateClient. That client takes its API key from
 * the system e-mail settings and its base address from the application settings. Membership checks
 * and removal first look the contact up by e-mail through FindContact. Every response other than a
 * success status becomes an exception carrying the status code and body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Landedex.Services
{
    /// <summary>
    /// SendGrid's v3 Web API: mail/send for messages, marketing contacts for mailing lists, where
    /// a mailing list is a contact list id. The API address is the application setting
    /// "Email.SendGridApiUrl" (SendGrid documents https://api.sendgrid.com).
    /// </summary>
    public class SendGridEmailSenderService : IEmailSenderService
    {
        public const string ApiUrlSetting = "Email.SendGridApiUrl";

        private ISystemSettingsService systemSettings;
        private IApplicationSettings appSettings;

        public SendGridEmailSenderService(ISystemSettingsService systemSettings, IApplicationSettings appSettings)
        {
            this.systemSettings = systemSettings;
            this.appSettings = appSettings;
        }

        public async Task SendEmail(string from, string to, string subject, string htmlBody, string textBody, string[] bccEmails = null, MailMessageAttachment[] attachments = null)
        {
            // Address parses each recipient as a System.Net.Mail.MailAddress, so a malformed
            // address throws before any request is sent.
            var personalization = new JObject { ["to"] = new JArray(Address(to)) };
            if (bccEmails != null && bccEmails.Length > 0)
            {
                personalization["bcc"] = new JArray(bccEmails.Select(Address));
            }
            var content = new JArray();
            // The plain-text part is added before the HTML part, and a part is added only when its
            // body is not empty.
            if (!string.IsNullOrEmpty(textBody)) content.Add(new JObject { ["type"] = "text/plain", ["value"] = textBody });
            if (!string.IsNullOrEmpty(htmlBody)) content.Add(new JObject { ["type"] = "text/html", ["value"] = htmlBody });

            var mail = new JObject
            {
                ["personalizations"] = new JArray(personalization),
                ["from"] = Address(from),
                ["subject"] = subject,
                ["content"] = content
            };
            if (attachments != null && attachments.Length > 0)
            {
                // The attachment bytes are sent Base64-encoded inside the JSON.
                mail["attachments"] = new JArray(attachments.Select(a => new JObject { ["filename"] = a.FileName, ["content"] = Convert.ToBase64String(a.Contents) }));
            }

            using (var http = CreateClient())
            {
                // "v3/mail/send" is relative, so it is resolved against the base address that
                // CreateClient gives the client.
                await EnsureSuccess(await http.PostAsync("v3/mail/send", Json(mail)), "sending email");
            }
        }

        public async Task<bool> IsMailingListMemberSubscribed(string mailingList, string email)
        {
            var contact = await FindContact(email);
            // A missing contact or a contact with no list_ids counts as not subscribed; list ids
            // are compared as exact strings.
            return contact != null && contact["list_ids"] != null && contact["list_ids"].Values<string>().Contains(mailingList);
        }

        public async Task AddMailingListMember(string mailingList, string email)
        {
            var request = new JObject
            {
                ["list_ids"] = new JArray(mailingList),
                ["contacts"] = new JArray(new JObject { ["email"] = email })
            };
            using (var http = CreateClient())
            {
                // PUT on the contacts endpoint adds the e-mail and its list membership in a single
                // call.
                await EnsureSuccess(await http.PutAsync("v3/marketing/contacts", Json(request)), "adding mailing list member");
            }
        }

        public async Task DeleteMailingListMember(string mailingList, string email)
        {
            var contact = await FindContact(email);
            if (contact == null)
            {
                // There is nothing to remove when SendGrid has no contact for the e-mail.
                return;
            }
            using (var http = CreateClient())
            {
                var url = $"v3/marketing/lists/{Uri.EscapeDataString(mailingList)}/contacts?contact_ids={Uri.EscapeDataString((string)contact["id"])}";
                await EnsureSuccess(await http.DeleteAsync(url), "deleting mailing list member");
            }
        }

        private async Task<JToken> FindContact(string email)
        {
            using (var http = CreateClient())
            {
                var response = await http.PostAsync("v3/marketing/contacts/search/emails", Json(new JObject { ["emails"] = new JArray(email) }));
                // A 404 from the search means no contact is known, so it is returned as null
                // instead of being thrown.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    return null;
                }
                await EnsureSuccess(response, "searching contacts");
                var result = JObject.Parse(await response.Content.ReadAsStringAsync());
                // The result object is keyed by e-mail address. The key is matched without regard
                // to case, and its "contact" value is returned, or null when no key matches.
                return result.SelectToken("result")?.Children<JProperty>()
                    .Where(p => p.Name.Equals(email, StringComparison.OrdinalIgnoreCase))
                    .Select(p => p.Value["contact"]).FirstOrDefault();
            }
        }

        private HttpClient CreateClient()
        {
            // Both settings are read on every call, so changes take effect on the next request; a
            // missing value throws InvalidOperationException.
            var apiKey = systemSettings.GetSendGridEmailSettings().ApiKey;
            if (string.IsNullOrEmpty(apiKey))
            {
                throw new InvalidOperationException("SendGrid API key is not configured in email settings.");
            }
            var apiUrl = appSettings.GetSetting(ApiUrlSetting);
            if (string.IsNullOrEmpty(apiUrl))
            {
                throw new InvalidOperationException($"Setting '{ApiUrlSetting}' is not set.");
            }
            var http = new HttpClient { BaseAddress = new Uri(apiUrl.TrimEnd('/') + "/") };
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            return http;
        }

        private static JObject Address(string address)
        {
            var mailAddress = new System.Net.Mail.MailAddress(address);
            var result = new JObject { ["email"] = mailAddress.Address };
            if (!string.IsNullOrEmpty(mailAddress.DisplayName)) result["name"] = mailAddress.DisplayName;
            return result;
        }

        private static StringContent Json(JToken body)
        {
            return new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
        }

        private static async Task EnsureSuccess(HttpResponseMessage response, string action)
        {
            if (!response.IsSuccessStatusCode)
            {
                // The response body goes into the message, so the API's error details reach the
                // logs.
                throw new Exception($"SendGrid error {action}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
            }
        }
    }
}
