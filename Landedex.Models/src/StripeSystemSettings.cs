/*
 * Stripe keys and webhook values, all four marked EncryptedSetting, including the publishable key.
 */
namespace Landedex.Models
{
    public class StripeSystemSettings
    {
        [EncryptedSetting]
        public string SecretKey { get; set; }
        [EncryptedSetting]
        public string PublishableKey { get; set; }
        [EncryptedSetting]
        public string WebhookAuthorizationCode { get; set; }
        [EncryptedSetting]
        public string WebhookSigningSecret { get; set; }
    }
}
