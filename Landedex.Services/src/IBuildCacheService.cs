/*
 * Provider-neutral build cache. Init takes the configuration, the job methods list cache items and
 * return upload URLs, and DeleteCache clears the cache of a project.
 */
using Landedex.Entities;
using Landedex.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public interface IBuildCacheService
    {
        void Init(BuildCacheConfigurationModel configuration);

        /// <exception cref="AzureCloudTransientException" />
        Task<IList<BuildCacheItem>> GetBuildCacheItems(BuildJob job);

        /// <exception cref="AzureCloudTransientException" />
        Task<string> GetBuildCacheItemUploadUrl(BuildJob job, BuildCacheItem buildCacheItem);

        /// <exception cref="Google.GoogleApiException" />
        Task DeleteCache(Project project);
    }
}
