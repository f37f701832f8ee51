/*
 * Lists a build job's cache items and produces an upload URL string for one of them.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Services;

public interface IGoogleBuildCacheService
{
    Task<IList<BuildCacheItem>> GetBuildCacheItems(BuildJob job);
    string GetBuildCacheItemUploadUrl(BuildJob job, BuildCacheItem buildCacheItem);
}
