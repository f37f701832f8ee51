/*
 * Declares per-account Stash integration state: authorization settings, application link details,
 * the stored authorization with its two update paths, and the IStashApi built for the account.
 */
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Services
{
    public interface IStashService
    {
        StashAuthorizationSettings GetAuthorizationSettings(Account account);
        StashApplicationLinkDetails GetApplicationLinkDetails(Account account);
        StashAuthorization GetAuthorization(Account account);
        void UpdateAuthorization(Account account, StashAuthorizationRequest request);
        /// <summary>
        /// This update path takes only an OAuth token string instead of a full request.
        /// </summary>
        void UpdateAuthorization(Account account, string oauthToken);
        IStashApi GetApi(Account account);
    }
}
