/*
 * Holds the GitHub Enterprise server URL, OAuth and login client credentials, marketplace and
 * GitHub App settings, and implements IGitHubSystemSettings alongside GitHubSystemSettings.
 */
namespace Landedex.Models
{
    public class GitHubEnterpriseSystemSettings : IGitHubSystemSettings
    {
        public string Url { get; set; }
        public bool SkipSslCheck { get; set; }
        public string ClientId { get; set; }
        /// <summary>
        /// Only ClientSecret and LoginClientSecret carry EncryptedSetting in this class.
        /// </summary>
        [EncryptedSetting]
        public string ClientSecret { get; set; }
        public string LoginClientId { get; set; }
        [EncryptedSetting]
        public string LoginClientSecret { get; set; }
        public string WebhookAllowedIPs { get; set; }

        public string MarketplaceWebhookAuthorizationCode { get; set; }

        /// <summary>
        /// AppId is a non-nullable int, so an unset value reads as 0.
        /// </summary>
        public int AppId { get; set; }
        public string AppName { get; set; }
        public string AppWebhookSecret { get; set; }
        public string AppPrivateKey { get; set; }
        public string AppClientId { get; set; }
        public string AppClientSecret { get; set; }
    }
}
