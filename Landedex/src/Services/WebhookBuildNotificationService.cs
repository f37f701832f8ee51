/*
 * Calls an HTTP endpoint set in the notification settings when a build or deployment finishes.
 * SendNotification renders the URL, the header values and any custom body through the template
 * service with the notification data, so each of them can embed build or deployment fields. It
 * creates one client per call, applies a bounded timeout and the headers, and then sends either a
 * GET or a POST. The POST body is either the rendered custom body or a JSON payload that names the
 * event and carries the data. Errors in the send step are rethrown with the rendered URL in the
 * message.
 */
using Landedex.Entities;
using Landedex.Models;
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public class WebhookBuildNotificationService : IBuildNotificationService
    {
        /// <summary>
        /// The default POST body: eventName is one of the four build or deployment success and
        /// failure names, and eventData is the notification data as passed in.
        /// </summary>
        public class WebhookPayload
        {
            public string eventName { get; set; }
            public object eventData { get; set; }
        }

        private IBuildService buildService;
        private ITemplateService templateService;

        public WebhookBuildNotificationService(IBuildService buildService, ITemplateService templateService)
        {
            this.buildService = buildService;
            this.templateService = templateService;
        }

        public async Task SendNotification(Account account, NotificationSettings notificationSettings, object data)
        {
            BuildNotificationTemplateData buildTemplateData = data as BuildNotificationTemplateData;
            DeploymentNotificationTemplateData deploymentTemplateData = data as DeploymentNotificationTemplateData;

            WebhookNotificationSettings webhook = notificationSettings as WebhookNotificationSettings;

            // The check applies to the raw template, before it is rendered.
            if (string.IsNullOrEmpty(webhook.Url))
            {
                throw new ArgumentNullException("url", "Webhook URL is not specified");
            }

            // The URL itself is a template, so it can carry values from the data, such as a build
            // version in the query.
            string url = await templateService.Render(webhook.Url, data);

            HttpClient client;

            if (webhook.SkipSsl)
            {
                HttpClientHandler handler = new HttpClientHandler();
                handler.ServerCertificateCustomValidationCallback += (message, cert, chain, errors) => true;

                client = new HttpClient(handler, disposeHandler: true);
            }
            else
            {
                client = new HttpClient();
            }

            // Disposing the client also disposes a custom handler, because that handler was
            // created with disposeHandler set to true.
            using (client)
            {
                // The timeout in seconds is used only when it is from 1 to 599; a null, zero,
                // negative or 600-and-above value falls back to 30, e.g. 900 gives 30 seconds.
                client.Timeout = TimeSpan.FromSeconds((webhook.Timeout.HasValue && webhook.Timeout.Value > 0 && webhook.Timeout.Value < 600) ?
                    webhook.Timeout.Value :
                    30);


                // HeadersValue is free text with one "name: value" pair per line; blank lines are
                // skipped and each line is trimmed.
                if (!string.IsNullOrEmpty(webhook.HeadersValue))
                {
                    foreach (string line in webhook.HeadersValue.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()))
                    {
                        // The line is split at the first colon only, so values may contain colons,
                        // e.g. "X-Time: 10:30" gives the name X-Time and the value "10:30".
                        int ix = line.IndexOf(":");
                        if (ix == -1)
                        {
                            throw new InvalidOperationException(string.Format("Webhook {0} has invalid HTTP header {1}. Header must be in the form \"header: value\"", webhook.Url, line));
                        }

                        string value = line.Substring(ix + 1).Trim();
                        // Only the value is rendered as a template; the name is used as written.
                        client.DefaultRequestHeaders.Add(line.Substring(0, ix).Trim(), await templateService.Render(value, data));
                    }
                }

                // Structured headers are added after the text ones, and entries without a value
                // are skipped.
                if (webhook.Headers != null)
                {
                    foreach (SecurableVariable header in webhook.Headers)
                    {
                        if (header.Value != null && header.Value.Value != null)
                        {
                            client.DefaultRequestHeaders.Add(header.Name, await templateService.Render(header.Value.Value, data));
                        }
                    }
                }

                // Only the send step is wrapped, so header and timeout errors above surface as
                // they are.
                try
                {
                    // The method is compared ignoring case, and anything other than GET, including
                    // null, is sent as a POST.
                    if ("GET".Equals(webhook.Method, StringComparison.OrdinalIgnoreCase))
                    {
                        await client.GetAsync(url);
                    }
                    else
                    {
                        StringContent content;

                        if (!string.IsNullOrEmpty(webhook.CustomRequestBody))
                        {
                            // A missing content type defaults to JSON and is written back into the
                            // settings object; the content type is then rendered as a template,
                            // like the body.
                            webhook.CustomRequestBodyContentType = string.IsNullOrEmpty(webhook.CustomRequestBodyContentType) ?
                                "application/json" :
                                webhook.CustomRequestBodyContentType;

                            string customRequestBody = await templateService.Render(webhook.CustomRequestBody, data);
                            content = new StringContent(customRequestBody, Encoding.UTF8, await templateService.Render(webhook.CustomRequestBodyContentType, data));
                        }
                        else
                        {
                            // e.g. build data that failed gives eventName build_failure, and
                            // anything that is not build data is treated as deployment data.
                            content = new StringContent(
                                JsonUtility.Serialize(new WebhookPayload
                                {
                                    eventName = (buildTemplateData != null) ?
                                        (buildTemplateData.Passed ? "build_success" : "build_failure") :
                                        (deploymentTemplateData.Passed ? "deployment_success" : "deployment_failure"),
                                    eventData = data
                                }, serializeNulls: false),
                                Encoding.UTF8, "application/json"
                            );
                        }

                        // Response status codes are not checked, so only transport errors and
                        // timeouts reach the catch.
                        await client.PostAsync(url, content);
                    }
                }
                catch (Exception ex)
                {
                    // Rewrapped with the rendered URL for context, keeping the original exception
                    // as the inner exception.
                    throw new Exception(string.Format("Error calling webhook {0}: {1}", url, ex.Message), ex);
                }
            }
        }
    }
}
