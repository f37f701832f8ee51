/*
 * Holds GitHub OAuth client, login client, marketplace webhook and GitHub App settings, and
 * implements IGitHubSystemSettings.
 */
namespace Landedex.Models
{
    public class GitHubSystemSettings : IGitHubSystemSettings
    {
        public string ClientId { get; set; }
        [EncryptedSetting]
        public string ClientSecret { get; set; }
        public string LoginClientId { get; set; }
        [EncryptedSetting]
        public string LoginClientSecret { get; set; }

        [EncryptedSetting]
        public string MarketplaceWebhookAuthorizationCode { get; set; }

        /// <summary>
        /// AppId is a non-nullable int, so an unset value reads as 0; the app private key and app
        /// client secret carry EncryptedSetting.
        /// </summary>
        public int AppId { get; set; }
        public string AppName { get; set; }
        public string AppWebhookSecret { get; set; }
        [EncryptedSetting]
        public string AppPrivateKey { get; set; }
        public string AppClientId { get; set; }
        [EncryptedSetting]
        public string AppClientSecret { get; set; }

        public string WebhookAllowedIPs { get; set; }
    }
}
