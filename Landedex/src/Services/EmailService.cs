/*
 * Builds each message from three parts rendered against the same data: subject, HTML body and
 * plain-text body. It then passes the message to whichever sender the factory resolves at call
 * time. The named-template overload looks up the resource, takes the subject from its title,
 * derives the text body, and then defers to the explicit overload. The sender's address and name
 * come from the arguments first, then from the notification settings, then from the class
 * defaults.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Landedex.Email;

namespace Landedex.Services
{
    /// <summary>
    /// Renders mustache templates and hands the message to the sender the e-mail settings choose.
    /// A named template is one HTML document in the Templates resources; its &lt;title&gt; is the
    /// subject and the plain-text body is the HTML without its markup.
    /// </summary>
    public class EmailService : IEmailService
    {
        public const string DEFAULT_NOTIFICATION_SENDER_NAME = "LandeDex";
        public const string DEFAULT_NOTIFICATION_SENDER_EMAIL = "noreply@landedex.com";

        private IEmailSenderFactoryService emailSenderFactory;
        private ITemplateService templateService;
        private ISystemSettingsService systemSettings;

        public EmailService(IEmailSenderFactoryService emailSenderFactory, ITemplateService templateService, ISystemSettingsService systemSettings)
        {
            this.emailSenderFactory = emailSenderFactory;
            this.templateService = templateService;
            this.systemSettings = systemSettings;
        }

        public Task SendEmail(string toEmail, string toName, string templateName, object templateData, string[] bccEmails = null, string fromEmail = null, string fromName = null, MailMessageAttachment[] attachments = null)
        {
            var template = Templates.GetString(templateName);
            if (template == null)
            {
                throw new InvalidOperationException($"Email template '{templateName}' was not found.");
            }

            // The non-greedy, single-line match takes the first title even across line breaks. For
            // example, "<title>\n Build {{projectName}} </title>" gives the subject "Build
            // {{projectName}}" after trimming. With no title, the template name itself becomes the
            // subject.
            var title = Regex.Match(template, "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            var subjectTemplate = title.Success ? title.Groups[1].Value.Trim() : templateName;

            return SendEmail(toEmail, toName, subjectTemplate, template, GetPlainText(template), templateData, bccEmails, fromEmail, fromName, attachments);
        }

        /// <summary>
        /// The plain-text body of an HTML template: the HTML without its head, styles and markup.
        /// </summary>
        public static string GetPlainText(string htmlTemplate)
        {
            // The backreference requires the closing tag to match the opening one, so each head or
            // style block is removed with its contents. Trace: "<head>x</head><p>Hi
            // <b>A</b></p><p>Bye</p>" loses its head, each </p> becomes a newline and the other
            // tags are stripped. That gives "Hi A\nBye\n", which the trimming below turns into "Hi
            // A\nBye".
            var body = Regex.Replace(htmlTemplate, "<(head|style)[^>]*>.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            var textTemplate = Regex.Replace(Regex.Replace(body, "<br\\s*/?>|</p>|</li>|</h\\d>", "\n", RegexOptions.IgnoreCase), "<[^>]+>", "");
            textTemplate = string.Join("\n", textTemplate.Split('\n').Select(l => l.Trim())).Trim();
            // Runs of three or more newlines, left behind by blank lines, collapse into a single
            // empty line between paragraphs.
            return Regex.Replace(textTemplate, "\n{3,}", "\n\n");
        }

        public async Task SendEmail(string toEmail, string toName, string subjectTemplate, string htmlBodyTemplate, string plainTextBodyTemplate, object templateData, string[] bccEmails = null, string fromEmail = null, string fromName = null, MailMessageAttachment[] attachments = null)
        {
            if (string.IsNullOrWhiteSpace(toEmail))
            {
                throw new ArgumentNullException("toEmail");
            }

            var settings = systemSettings.GetEmailSettings();
            // Only a null argument falls back to the settings. Blank settings are turned into null
            // so they reach the default instead of producing an empty sender.
            fromEmail = fromEmail ?? NullIfEmpty(settings.NotificationsEmail) ?? DEFAULT_NOTIFICATION_SENDER_EMAIL;
            fromName = fromName ?? NullIfEmpty(settings.NotificationsName) ?? DEFAULT_NOTIFICATION_SENDER_NAME;

            var subject = await TemplateService.RenderText(subjectTemplate, templateData);
            var htmlBody = await templateService.Render(htmlBodyTemplate, templateData);
            var textBody = await TemplateService.RenderText(plainTextBodyTemplate, templateData);

            // The sender is resolved per message, so a send fails here when the sending method is
            // not configured.
            await emailSenderFactory.GetService().SendEmail(
                FormatAddress(fromEmail, fromName),
                FormatAddress(toEmail, toName ?? toEmail),
                subject, htmlBody, textBody, bccEmails, attachments);
        }

        public Task<bool> IsMailingListMemberSubscribed(string mailingList, string email)
        {
            // Calls pass straight to the resolved sender; the Gmail sender throws
            // NotSupportedException for all three.
            return emailSenderFactory.GetService().IsMailingListMemberSubscribed(mailingList, email);
        }

        public Task AddMailingListMember(string mailingList, string email)
        {
            return emailSenderFactory.GetService().AddMailingListMember(mailingList, email);
        }

        public Task DeleteMailingListMember(string mailingList, string email)
        {
            return emailSenderFactory.GetService().DeleteMailingListMember(mailingList, email);
        }

        private static string FormatAddress(string email, string name)
        {
            // A name that is missing or equal to the address gives the bare address, which is how
            // a recipient sent with no name goes out. Otherwise MailAddress adds the display name,
            // and it throws FormatException on a malformed address.
            return string.IsNullOrEmpty(name) || name == email ? email : new System.Net.Mail.MailAddress(email, name).ToString();
        }

        private static string NullIfEmpty(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
    }
}
