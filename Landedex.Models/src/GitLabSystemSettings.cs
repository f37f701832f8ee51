/*
 * Holds the GitLab app id, a secret marked EncryptedSetting, and allowed webhook IPs.
 */
namespace Landedex.Models
{
    public class GitLabSystemSettings
    {
        public string AppId { get; set; }
        [EncryptedSetting]
        public string AppSecret { get; set; }
        public string WebhookAllowedIPs { get; set; }
    }
}
