/*
 * Groups email configuration: common sender settings plus one settings class per delivery service
 * (Gmail, Mailgun, SMTP, SendGrid). The passwords and API keys in the service classes carry
 * EncryptedSetting, while names, hosts and addresses stay plain.
 */
namespace Landedex.Models
{
    /// <summary>
    /// Gathers every email settings class below into one object; each property stays null unless
    /// something assigns it.
    /// </summary>
    public class EmailSystemSettingsModel
    {
        public EmailSystemSettings Settings { get; set; }
        public GmailEmailSystemSettings GmailSettings { get; set; }
        public MailgunEmailSystemSettings MailgunSettings { get; set; }
        public SmtpEmailSystemSettings SmtpSettings { get; set; }
        public SendGridEmailSystemSettings SendGridSettings { get; set; }
    }

    public class EmailSystemSettings
    {
        public string Method { get; set; }
        public string NotificationsName { get; set; }
        public string NotificationsEmail { get; set; }
        public string NoReplyNotificationsName { get; set; }
        public string NoReplyNotificationsEmail { get; set; }
    }

    public class GmailEmailSystemSettings
    {
        public string Email { get; set; }
        [EncryptedSetting]
        public string Password { get; set; }
    }

    public class MailgunEmailSystemSettings
    {
        public string Domain { get; set; }
        [EncryptedSetting]
        public string ApiKey { get; set; }
    }

    public class SmtpEmailSystemSettings
    {
        public string SmtpHost { get; set; }
        /// <summary>
        /// Defaults to false when not set.
        /// </summary>
        public bool SmtpRequiresSsl { get; set; }
        public string SmtpUsername { get; set; }
        [EncryptedSetting]
        public string SmtpPassword { get; set; }
    }

    public class SendGridEmailSystemSettings
    {
        [EncryptedSetting]
        public string ApiKey { get; set; }
    }
}
