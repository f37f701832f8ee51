/*
 * Reads and stores an account's Kiln site name and token, and builds an IKilnApi client.
 */
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Services;

public interface IKilnService
{
    KilnAuthorization GetAuthorization(Account account);
    void UpdateAuthorization(Account account, string siteName, string accessToken);

    IKilnApi GetApi(Account account);
}
