/*
 * Administers on-premise accounts. It lists them by page index and page size, looks one up by
 * account id, and adds or updates one on behalf of an acting admin user.
 */
using Landedex.Entities;
using Landedex.Models;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public interface IAdminAccountService
    {
        AccountOnPremisePagedResults GetOnPremiseAccountsPaged(int pageIndex, int pageSize);
        AccountOnPremiseModel GetOnPremiseAccount(int accountId);
        Task AddOnPremiseAccount(User adminUser, AddAccountOnPremiseRequest request);
        Task UpdateOnPremiseAccount(User adminUser, UpdateAccountOnPremiseRequest request);
    }
}
