/*
 * Holds Bitbucket consumer, build-client and login-client credentials plus an allowed-IP string
 * for webhooks; each secret carries EncryptedSetting while the ids stay plain.
 */
namespace Landedex.Models
{
    public class BitBucketSystemSettings
    {
        public string ConsumerKey { get; set; }
        [EncryptedSetting]
        public string ConsumerSecret { get; set; }
        public string BuildClientId { get; set; }
        [EncryptedSetting]
        public string BuildClientSecret { get; set; }
        public string LoginClientId { get; set; }
        [EncryptedSetting]
        public string LoginClientSecret { get; set; }
        public string WebhookAllowedIPs { get; set; }
    }
}
