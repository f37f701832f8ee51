/*
 * Declares per-account VSO authorization with two update paths, one by account name and personal
 * access token and one by access token, token type, expiry and refresh token, and builds the
 * IVsoApi for an account.
 */
using Landedex.Entities;
using Landedex.Models;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public interface IVsoService
    {
        VsoAuthorization GetAuthorization(Account account);
        void UpdateAuthorization(Account account, string accountName, string personalAccessToken);
        void UpdateAuthorization(Account account, string accessToken, string tokenType, int expiresIn, string refreshToken);
        IVsoApi GetApi(Account account);
        /// <summary>
        /// These take a Project, where the IVsoApi calls of the same names take only the URL.
        /// </summary>
        Task<VcsCommit> GetPushCommit(Project project, string pushUrl);
        Task<VcsCommit> GetCommitByUrl(Project project, string commitUrl);
    }
}
