/*
 * Manages GitHub authorization and app installations for accounts, and gives out the IGitHubApi
 * client. An installation can be added from a webhook model, from an explicit id, or by an import
 * that uses an access token. Installations are deleted by id.
 */
using Landedex.Entities;
using Landedex.Models;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Landedex.Services;

public interface IGitHubService
{
    void UpdateAuthorization(Account account, UpdateGitHubAuthorizationRequest request);
    void UpdateAuthorization(Account account, string accessToken);
    Task AddInstallationFromWebhook(GitHubAppInstallationModel installation);
    Task AddInstallation(Account account, int installationId);
    Task ImportAppInstallations(Account account, string accessToken);
    Task DeleteInstallation(int installationId);
    bool IsAppAuthorization(Account account);
    IGitHubApi GetApi(Account account);
    Task<IList<VcsTeam>> GetOrganizationsTeams(Account account);
    /// <summary>
    /// Takes the raw payload text, the webhook secret and the request signature with its prefix
    /// still attached.
    /// </summary>
    void ValidateWebhookPayload(string payload, string webhookSecret, string requestSignatureWithPrefix);
}
