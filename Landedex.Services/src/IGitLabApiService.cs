/*
 * Gives out an IGitLabApi client for a given account.
 */
using Landedex.Entities;

namespace Landedex.Services;

public interface IGitLabApiService
{
    IGitLabApi GetApi(Account account);
}
