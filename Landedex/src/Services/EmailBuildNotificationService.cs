/*
 * Sends a finished build's or deployment's notification by e-mail to each recipient of the e-mail
 * notification settings, one message per recipient. Each recipient string is first rendered as a
 * template against the notification data, so addresses can come from the build itself. When the
 * settings give neither a subject nor a body, the named resource template is sent through
 * IEmailService. Otherwise the settings' subject and body are used, and the default subject or the
 * named template's HTML fills whichever of the two is blank.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Landedex.Email;
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Services
{
    public class EmailBuildNotificationService : IBuildNotificationService
    {
        /// <summary>
        /// The default build subject reads the build's fields at the top level of the data, while
        /// deployment data nests them under build and environment.
        /// </summary>
        private static string DefaultBuildSubject = "Build {{projectName}} {{buildVersion}} {{status}}";

        private static string DefaultDeploymentSubject = "Deployment of {{build.projectName}} {{build.buildVersion}} to {{environment.name}} {{status}}";

        private IEmailService emailService;
        private ITemplateService templateService;

        public EmailBuildNotificationService(IEmailService emailService, ITemplateService templateService)
        {
            this.emailService = emailService;
            this.templateService = templateService;
        }

        public async Task SendNotification(Account account, NotificationSettings notificationSettings, object data)
        {
            EmailNotificationSettings email = notificationSettings as EmailNotificationSettings;
            if (email == null)
            {
                throw new Exception("Invalid Email settings.");
            }

            // Recipients come as a list and/or one comma or semicolon delimited value; either may
            // hold template variables such as {{commitAuthorEmail}}.
            var recipients = email.Recipients.Select(r => r.Value)
                .Concat(new[] { email.RecipientsValue })
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .SelectMany(r => r.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries));

            // Any data that is not build template data is treated as a deployment, including its
            // template name and default subject.
            bool build = data is BuildNotificationTemplateData;
            string templateName = build ? "ProjectBuildCompleted" : "ProjectDeploymentCompleted";
            string subject = string.IsNullOrWhiteSpace(email.SubjectTemplate) ? (build ? DefaultBuildSubject : DefaultDeploymentSubject) : email.SubjectTemplate;
            string body = string.IsNullOrWhiteSpace(email.BodyTemplate) ? Templates.GetString(templateName) : email.BodyTemplate;

            // Recipients are not de-duplicated, so an address listed twice gets two messages. A
            // recipient that renders to an empty or blank string is skipped instead of failing the
            // send.
            foreach (string recipient in recipients)
            {
                string toEmail = (await templateService.Render(recipient.Trim(), data)).Trim();
                if (toEmail.Length == 0)
                {
                    continue;
                }

                // Only when both custom parts are blank does the named template decide the
                // subject, from its own title.
                if (string.IsNullOrWhiteSpace(email.SubjectTemplate) && string.IsNullOrWhiteSpace(email.BodyTemplate))
                {
                    await emailService.SendEmail(toEmail, null, templateName, data);
                }
                else
                {
                    await emailService.SendEmail(toEmail, null, subject, body, EmailService.GetPlainText(body), data);
                }
            }
        }
    }
}
