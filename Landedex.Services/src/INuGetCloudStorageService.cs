/*
 * Reads, adds or updates, and deletes a feed's NuGet packages in cloud storage by feed id.
 * IsEnabled tells whether this storage is in use.
 */
using Landedex.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Landedex.Services;

public interface INuGetCloudStorageService
{
    bool IsEnabled();
    /// <summary>
    /// Paging takes both a skip count and a skipToken array, and top is nullable.
    /// </summary>
    Task<IEnumerable<NuGetPackage>> GetPackages(int nugetFeedId, string packageId, string version, string filter, int skip, string[] skipToken, int? top);
    Task AddOrUpdatePackages(int nugetFeedId, IEnumerable<NuGetPackage> packages);
    Task DeletePackages(int nugetFeedId, IEnumerable<NuGetPackage> packages);
}
