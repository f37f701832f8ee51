using System;
using System.Threading.Tasks;

namespace Landedex.Services
{
    /// <summary>
    /// Sends as the Gmail account of the e-mail settings, over Gmail's SMTP submission service
    /// with the account's (app) password. The server address is the application setting
    /// "Email.GmailSmtpHost" (Gmail documents smtp.gmail.com:587). Gmail has no mailing lists.
    /// </summary>
    public class GmailEmailSenderService : IEmailSenderService
    {
        public const string SmtpHostSetting = "Email.GmailSmtpHost";

        private ISystemSettingsService systemSettings;
        private IApplicationSettings appSettings;

        public GmailEmailSenderService(ISystemSettingsService systemSettings, IApplicationSettings appSettings)
        {
            this.systemSettings = systemSettings;
            this.appSettings = appSettings;
        }

        public Task SendEmail(string from, string to, string subject, string htmlBody, string textBody, string[] bccEmails = null, MailMessageAttachment[] attachments = null)
        {
            var settings = systemSettings.GetGmailEmailSettings();
            if (string.IsNullOrEmpty(settings.Email) || string.IsNullOrEmpty(settings.Password))
            {
                throw new InvalidOperationException("Gmail account is not configured in email settings.");
            }
            var host = appSettings.GetSetting(SmtpHostSetting);
            if (string.IsNullOrEmpty(host))
            {
                throw new InvalidOperationException($"Setting '{SmtpHostSetting}' is not set.");
            }

            var message = SmtpEmailSenderService.CreateMessage(from, to, subject, htmlBody, textBody, bccEmails, attachments);
            // Gmail sends only as the signed-in account; the requested sender stays as Reply-To.
            message.ReplyTo.AddRange(message.From);
            message.From.Clear();
            message.From.Add(new MimeKit.MailboxAddress(((MimeKit.MailboxAddress)message.ReplyTo[0]).Name, settings.Email));
            return SmtpEmailSenderService.Send(host, true, settings.Email, settings.Password, message);
        }

        public Task<bool> IsMailingListMemberSubscribed(string mailingList, string email)
        {
            throw new NotSupportedException("Mailing lists are not supported by Gmail email sender.");
        }

        public Task AddMailingListMember(string mailingList, string email)
        {
            throw new NotSupportedException("Mailing lists are not supported by Gmail email sender.");
        }

        public Task DeleteMailingListMember(string mailingList, string email)
        {
            throw new NotSupportedException("Mailing lists are not supported by Gmail email sender.");
        }
    }
}
