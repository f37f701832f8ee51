/*
 * Gives access to an Azure-backed build cache for each build job. It returns the cache URI, the
 * cache items, and an upload URL for each item. The first two calls are asynchronous.
 */
using Landedex.Entities;
using Landedex.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public interface IAzureBuildCacheService
    {
        /// <exception cref="CloudException" />
        Task<string> GetCacheUri(BuildJob job);

        /// <exception cref="CloudException" />
        Task<IList<BuildCacheItem>> GetBuildCacheItems(BuildJob job);

        string GetBuildCacheItemUploadUrl(BuildJob job, BuildCacheItem buildCacheItem);
    }
}
