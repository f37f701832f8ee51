/*
 * Checks email addresses and client IPs against several abuse categories and blocks free or trial
 * accounts with a stated reason. It also keeps a count of user invitations per account and a count
 * of email change attempts per user.
 */
using Landedex.Entities;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public interface IAntiAbuseService
    {
        bool IsFreeEmail(string email);
        bool IsDisposableEmail(string email);
        bool IsSpamEmail(string email);
        bool IsBlacklistedIP(string ip);
        void BlockFreeOrTrialAccount(Account account, string reason);

        Task<int> GetAccountUserInvitations(int accountId);
        Task<int> IncrementAccountUserInvitations(int accountId, int addedInvitations);
        Task<int> GetEmailChangeAttempts(int userId);
        Task<int> IncrementEmailChangeAttempts(int userId, int number);
    }
}
