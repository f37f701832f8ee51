/*
 * Gives out IGitHubApi clients for an account, one overload asynchronously for a named repository.
 */
using Landedex.Entities;
using System.Threading.Tasks;

namespace Landedex.Services;

public interface IGitHubApiService
{
    bool IsAppAuthorization(Account account);
    IGitHubApi GetApi(Account account);
    Task<IGitHubApi> GetApi(Account account, string repositoryName);
}
