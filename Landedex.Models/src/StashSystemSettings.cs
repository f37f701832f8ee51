/*
 * Two Stash settings shapes with the same four fields; only StashSystemSettings marks SigningKey
 * with EncryptedSetting.
 */
namespace Landedex.Models
{
    public class StashSystemSettings
    {
        /// <summary>
        /// WebhookAllowedIPs is held as a single string rather than a list.
        /// </summary>
        public string Url { get; set; }
        public string ConsumerKey { get; set; }
        [EncryptedSetting]
        public string SigningKey { get; set; }
        public string WebhookAllowedIPs { get; set; }
    }

    public class StashAuthorizationSettings
    {
        public string Url { get; set; }
        public string ConsumerKey { get; set; }
        public string SigningKey { get; set; }
        public string WebhookAllowedIPs { get; set; }
    }
}
