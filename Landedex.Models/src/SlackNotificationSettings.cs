/*
 * Holds Slack notification settings and converts their two securable values, AuthToken and
 * SecureIncomingWebhookUrl, with a function the caller supplies. Encode changes only values that
 * are flagged encrypted and are non-empty. Decode changes flagged values without the emptiness
 * check and copies the decoded webhook URL into IncomingWebhookUrl.
 */
using System;

namespace Landedex.Models
{
    /// <summary>
    /// Slack notification settings
    /// </summary>
    public partial class SlackNotificationSettings : NotificationSettings
    {
        /// <summary>
        /// Incoming webhook URL
        /// </summary>
        public string IncomingWebhookUrl { get; set; }
    
        /// <summary>
        /// Secure incoming webhook URL
        /// </summary>
        public SecurableValue SecureIncomingWebhookUrl { get; set; }

        /// <summary>
        /// Account authentication token
        /// </summary>
        public SecurableValue AuthToken { get; set; }

        /// <summary>
        /// Target channel
        /// </summary>
        public string Channel { get; set; }
    
        /// <summary>
        /// Message template
        /// </summary>
        public string Template { get; set; }

        public override void Encode(Func<string, string> encoder)
        {
            // Null objects, unflagged values and null or empty strings are left as they are, so
            // the encoder never receives them.
            if (AuthToken != null && AuthToken.IsEncrypted && !string.IsNullOrEmpty(AuthToken.Value))
            {
                AuthToken.Value = encoder(AuthToken.Value);
            }

            if (SecureIncomingWebhookUrl != null && SecureIncomingWebhookUrl.IsEncrypted && !string.IsNullOrEmpty(SecureIncomingWebhookUrl.Value))
            {
                SecureIncomingWebhookUrl.Value = encoder(SecureIncomingWebhookUrl.Value);
            }
        }
    
        public override void Decode(Func<string, string> decoder)
        {
            if (AuthToken != null && AuthToken.IsEncrypted)
            {
                AuthToken.Value = decoder(AuthToken.Value);
            }

            if (SecureIncomingWebhookUrl != null && SecureIncomingWebhookUrl.IsEncrypted)
            {
                var value = decoder(SecureIncomingWebhookUrl.Value);
                SecureIncomingWebhookUrl.Value = value;
                // After decoding, the plain and secure webhook URLs hold the same text; a null or
                // unflagged secure URL leaves IncomingWebhookUrl unchanged.
                IncomingWebhookUrl = value;
            }
        }
    }
}
