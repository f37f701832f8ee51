/*
 * Stores an account's GitLab Enterprise server URL and access token, and whether SSL checks are
 * skipped.
 */
using Landedex.Entities;

namespace Landedex.Services;

public interface IGitLabEnterpriseService
{
    void UpdateAuthorization(Account account, string url, string accessToken, bool skipSslCheck);
}
