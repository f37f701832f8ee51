/*
 * Reads the quota settings of an account and keeps a stored artifact size per account id. Quotas
 * for a job are looked up by job id and quota name.
 */
using Landedex.Entities;
using Landedex.Models;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public interface IAccountQuotasService
    {
        AccountQuotasSystemSettings GetAccountQuotas(Account account);
        Task<int> GetJobAccountQuota(string jobId, string quotaName);
        Task<long> GetArtifactStorageSize(int accountId);
        Task<long> UpdateArtifactStorageSize(int accountId, long size);
    }
}
