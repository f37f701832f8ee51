/*
 * Carries the Enterprise URL, SSL-check flag, client credentials and allowed webhook IPs as plain
 * values.
 */
namespace Landedex.Models
{
    public class GitHubEnterpriseAuthorizationSettings
    {
        public string Url { get; set; }
        public bool SkipSslCheck { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string WebhookAllowedIPs { get; set; }
    }
}
