/*
 * Declares first-run setup: counting accounts, and asynchronously creating the administrator user
 * from the application URL and credentials.
 */
using Landedex.Entities;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public interface ISetupService
    {
        int GetAccountsNumber();
        Task<User> CreateAdminAccount(string applicationUrl, string adminName, string adminEmail, string adminPassword, bool subscribeServerUpdates);
    }
}
