/*
 * Stores an account's Gitea server URL, token and SSL-check choice, and builds an IGiteaApi
 * client.
 */
using Landedex.Entities;

namespace Landedex.Services;

public interface IGiteaService
{
    void UpdateAuthorization(Account account, string url, string accessToken, bool skipSslCheck);
    IGiteaApi GetApi(Account account);
}
