/*
 * Resolves the e-mail sender again on every call from the current e-mail settings, so a changed
 * Method takes effect on the next send.
 */
using System;
using System.Linq;
using Autofac.Features.Indexed;

namespace Landedex.Services
{
    /// <summary>
    /// Picks the sender registered under the e-mail settings' Method ("SMTP", "Gmail", "Mailgun"
    /// or "SendGrid"; the case of the setting does not matter).
    /// </summary>
    public class EmailSenderFactoryService : IEmailSenderFactoryService
    {
        private static readonly string[] Methods = { "SMTP", "Gmail", "Mailgun", "SendGrid" };

        private IIndex<string, IEmailSenderService> senders;
        private ISystemSettingsService systemSettings;

        public EmailSenderFactoryService(IIndex<string, IEmailSenderService> senders, ISystemSettingsService systemSettings)
        {
            this.senders = senders;
            this.systemSettings = systemSettings;
        }

        public IEmailSenderService GetService()
        {
            var method = systemSettings.GetEmailSettings().Method;
            // The setting is trimmed and mapped to the spelling used as the index key, so " gmail
            // " picks the "Gmail" sender. A null or blank setting gets the not-configured message,
            // and any other unmatched value gets the unknown-method message.
            var key = Methods.FirstOrDefault(m => m.Equals(method?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (key == null)
            {
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(method)
                    ? "Email sending method is not configured in system settings."
                    : $"Unknown email sending method '{method}'.");
            }
            return senders[key];
        }
    }
}
