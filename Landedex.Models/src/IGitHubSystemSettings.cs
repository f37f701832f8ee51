/*
 * Exposes read-only GitHub settings through getters only: two client id and secret pairs, app id,
 * name, private key, webhook secret and client credentials, a marketplace authorization code and
 * allowed webhook IPs.
 */
namespace Landedex.Models
{
    public interface IGitHubSystemSettings
    {
        string ClientId { get; }
        string ClientSecret { get; }
        string LoginClientId { get; }
        string LoginClientSecret { get; }
        string MarketplaceWebhookAuthorizationCode { get; }
        int AppId { get; }
        string AppName { get; }
        string AppWebhookSecret { get; }
        string AppPrivateKey { get; }
        string AppClientId { get; }
        string AppClientSecret { get; }
        string WebhookAllowedIPs { get; }
    }
}
