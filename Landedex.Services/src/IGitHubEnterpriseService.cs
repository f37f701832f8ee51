/*
 * Reads and stores GitHub Enterprise authorization for an account and builds an IGitHubApi client
 * from it. Authorization can be updated from a full GitHubEnterpriseAuthorization or from an
 * access token alone. loginMode defaults to false.
 */
using Landedex.Entities;
using Landedex.Models;
using System.Threading.Tasks;

namespace Landedex.Services;

public interface IGitHubEnterpriseService
{
    GitHubEnterpriseAuthorizationSettings GetAuthorizationSettings(Account account, bool loginMode = false);
    GitHubEnterpriseAuthorization GetAuthorization(Account account);
    Task UpdateAuthorization(Account account, GitHubEnterpriseAuthorization authorization);
    Task UpdateAuthorization(Account account, string accessToken);
    IGitHubApi GetApi(Account account);
}
