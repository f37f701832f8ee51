/*
 * Sends e-mail through an SMTP server with MailKit, reading host, SSL flag and credentials from
 * the system e-mail settings on each send. CreateMessage builds the MIME message, and Send then
 * connects, authenticates when a username is set, sends the message and disconnects. The
 * mailing-list members of the interface all throw NotSupportedException.
 */
using System;
using System.Threading.Tasks;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Landedex.Services
{
    /// <summary>
    /// Sends through the SMTP server of the e-mail settings. SmtpHost is "host" or "host:port"
    /// (port 25, or 587 when SSL is required); with SmtpRequiresSsl the connection is encrypted
    /// (TLS from the start on port 465, STARTTLS otherwise). SMTP has no mailing lists.
    /// </summary>
    public class SmtpEmailSenderService : IEmailSenderService
    {
        private ISystemSettingsService systemSettings;

        public SmtpEmailSenderService(ISystemSettingsService systemSettings)
        {
            this.systemSettings = systemSettings;
        }

        public Task SendEmail(string from, string to, string subject, string htmlBody, string textBody, string[] bccEmails = null, MailMessageAttachment[] attachments = null)
        {
            var settings = systemSettings.GetSmtpEmailSettings();
            // The host is checked before the message is built, so a missing host fails without
            // parsing any address.
            if (string.IsNullOrWhiteSpace(settings.SmtpHost))
            {
                throw new InvalidOperationException("SMTP host is not configured in email settings.");
            }
            return Send(settings.SmtpHost, settings.SmtpRequiresSsl, settings.SmtpUsername, settings.SmtpPassword,
                CreateMessage(from, to, subject, htmlBody, textBody, bccEmails, attachments));
        }

        public Task<bool> IsMailingListMemberSubscribed(string mailingList, string email)
        {
            // The exception is thrown directly from the call, not inside a faulted task.
            throw new NotSupportedException("Mailing lists are not supported by SMTP email sender.");
        }

        public Task AddMailingListMember(string mailingList, string email)
        {
            throw new NotSupportedException("Mailing lists are not supported by SMTP email sender.");
        }

        public Task DeleteMailingListMember(string mailingList, string email)
        {
            throw new NotSupportedException("Mailing lists are not supported by SMTP email sender.");
        }

        internal static MimeMessage CreateMessage(string from, string to, string subject, string htmlBody, string textBody, string[] bccEmails, MailMessageAttachment[] attachments)
        {
            var message = new MimeMessage();
            // MailboxAddress.Parse throws on a malformed address, so a bad sender, recipient or
            // BCC stops the send before any connection is made.
            message.From.Add(MailboxAddress.Parse(from));
            message.To.Add(MailboxAddress.Parse(to));
            foreach (var bcc in bccEmails ?? new string[0])
            {
                message.Bcc.Add(MailboxAddress.Parse(bcc));
            }
            // A null subject becomes empty.
            message.Subject = subject ?? "";

            var body = new BodyBuilder { HtmlBody = htmlBody, TextBody = textBody };
            foreach (var attachment in attachments ?? new MailMessageAttachment[0])
            {
                body.Attachments.Add(attachment.FileName, attachment.Contents);
            }
            // BodyBuilder combines the text and HTML parts as alternatives and wraps them with any
            // attachments.
            message.Body = body.ToMessageBody();
            return message;
        }

        internal static async Task Send(string hostAndPort, bool requiresSsl, string username, string password, MimeMessage message)
        {
            var host = hostAndPort.Trim();
            // The default port depends on the SSL flag; an explicit port in the host overrides it.
            var port = requiresSsl ? 587 : 25;
            var colon = host.LastIndexOf(':');
            // "mail.host:2525" gives host "mail.host" and port 2525. A suffix that is not a number
            // leaves the whole string as the host, and colon > 0 ignores a colon in the first
            // position.
            if (colon > 0 && int.TryParse(host.Substring(colon + 1), out int hostPort))
            {
                port = hostPort;
                host = host.Substring(0, colon);
            }

            using (var client = new SmtpClient())
            {
                // Without SSL the connection stays unencrypted. With SSL, port 465 is encrypted
                // from the first byte and any other port upgrades the connection with STARTTLS.
                var options = !requiresSsl ? SecureSocketOptions.None : port == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls;
                await client.ConnectAsync(host, port, options);
                if (!string.IsNullOrEmpty(username))
                {
                    // A null password is sent as empty; without a username no authentication is
                    // attempted.
                    await client.AuthenticateAsync(username, password ?? "");
                }
                await client.SendAsync(message);
                // Passing true sends QUIT before the connection is closed.
                await client.DisconnectAsync(true);
            }
        }
    }
}
