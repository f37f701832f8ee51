/*
 * Manages the build cache configurations of an account and resolves a configured
 * IBuildCacheService. Configurations are listed, read, added, updated and deleted per Account.
 * They are found by name either asynchronously by account id or synchronously by Account.
 */
using Landedex.Entities;
using Landedex.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public interface IBuildCacheConfigurationService
    {
        IList<BuildCacheConfigurationModel> GetCaches(Account account);
        BuildCacheConfigurationModel GetCache(Account account, int buildCacheId);
        void AddCache(Account account, AddBuildCacheConfigurationRequest request);
        void UpdateCache(Account account, UpdateBuildCacheConfigurationRequest request);
        void DeleteCache(Account account, int buildCacheId);

        Task<BuildCacheConfigurationModel> FindCacheByName(int accountId, string cacheName);
        BuildCacheConfigurationModel FindCacheConfiguration(Account account, string name);

        /// <exception cref="BuildCacheException">Thrown when configuration is not found or provider cannot be configured.</exception>
        IBuildCacheService GetCacheService(int? buildCacheId);

        /// <summary>
        /// Deletes the cache of a project, taking the Project itself rather than a cache id.
        /// </summary>
        Task DeleteProjectCache(Project project);
    }
}
