/*
 * Reads and updates an account's GitLab authorization, either from a personal access token or from
 * an OAuth token with its type, expiry and refresh token.
 */
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Services;

public interface IGitLabService
{
    GitLabAuthorization GetAuthorization(Account account);
    void UpdateAuthorization(Account account, string personalAccessToken);
    void UpdateAuthorization(Account account, string accessToken, string tokenType, int expiresIn, string refreshToken);
}
