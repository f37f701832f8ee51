/*
 * Declares the build-cache contract for a build job: listing its cache items asynchronously and
 * producing an upload URL for one of those items.
 */
using Landedex.Entities;
using Landedex.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public interface IRackspaceBuildCacheService
    {
        Task<IList<BuildCacheItem>> GetBuildCacheItems(BuildJob job);

        string GetBuildCacheItemUploadUrl(BuildJob job, BuildCacheItem buildCacheItem);
    }
}
