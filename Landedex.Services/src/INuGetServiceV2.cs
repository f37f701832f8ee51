/*
 * Runs NuGet feeds that belong to an account or a project and answers NuGet V2 queries against
 * them. Feed entities become NuGetFeedModel, and cached lookups go by feed id string. Each of the
 * four query methods that take ODataRequestArgs has a Count partner with the same parameters.
 * Packages are added from a file path, downloaded as a Stream, and deleted by feed id or by feed
 * entity.
 */
using Landedex.Entities;
using Landedex.Models;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Landedex.Services;

public interface INuGetServiceV2
{
    NuGetFeedModel ToModel(NuGetFeed feed);
    Task<NuGetFeedModel> GetCachedFeedById(string feedId);

    NuGetFeed GetAccountFeed(Account account);
    NuGetFeed GetProjectFeed(Project project);
    NuGetFeed AddAccountFeed(Account account);
    NuGetFeed AddProjectFeed(Project project);
    void RenameFeed(NuGetFeed feed, string newFeedId);
    Task DeleteFeed(NuGetFeed feed);
    /// <summary>
    /// One overload uses the account's feed and the other takes any feed; both return the updated
    /// feed.
    /// </summary>
    Task<NuGetFeed> GenerateApiKey(Account account);
    Task<NuGetFeed> GenerateApiKey(NuGetFeed feed);

    Task<IEnumerable<NuGetPackage>> GetPackages(NuGetFeedModel feed, ODataRequestArgs odataArgs);
    Task<int> GetPackagesCount(NuGetFeedModel feed, ODataRequestArgs odataArgs);

    Task<IEnumerable<NuGetPackage>> FindPackagesById(NuGetFeedModel feed, string packageId, ODataRequestArgs odataArgs);
    Task<int> FindPackagesByIdCount(NuGetFeedModel feed, string packageId, ODataRequestArgs odataArgs);

    Task<IEnumerable<NuGetPackage>> SearchPackages(
        NuGetFeedModel feed, string searchText, string targetFramework, bool includePrerelease, ODataRequestArgs odataArgs);
    Task<int> SearchPackagesCount(NuGetFeedModel feed, string searchText, string targetFramework, bool includePrerelease, ODataRequestArgs odataArgs);

    /// <summary>
    /// In the NuGet V2 protocol, packageIds and versions are pipe-separated lists matched by
    /// position, and targetFrameworks and versionConstraints are pipe-separated as well.
    /// </summary>
    Task<IEnumerable<NuGetPackage>> GetUpdates(NuGetFeedModel feed, string packageIds, string versions,
        bool includePrerelease, bool includeAllVersions, string targetFrameworks, string versionConstraints, ODataRequestArgs odataArgs);
    Task<int> GetUpdatesCount(NuGetFeedModel feed, string packageIds, string versions,
        bool includePrerelease, bool includeAllVersions, string targetFrameworks, string versionConstraints, ODataRequestArgs odataArgs);

    Task<IEnumerable<string>> GetPackageVersions(NuGetFeedModel feed, string packageId, bool includePrerelease);
    Task<NuGetPackage> GetPackage(NuGetFeedModel feed, string packageId, string version);
    NuGetPackage GetPackageFromDatabase(string feedId, string packageId, string version);
    Task<NuGetPackage> AddPackage(string feedId, string packagePath);
    /// <summary>
    /// This overload adds one package file to several feeds at once, tied to a build artifact, and
    /// returns the added packages.
    /// </summary>
    Task<IList<NuGetPackage>> AddPackage(IEnumerable<NuGetFeed> feeds, Artifact artifact, string packagePath);
    Task<Stream> DownloadPackage(NuGetPackage package);
    Task DeletePackage(string feedId, NuGetPackage package);
    Task DeletePackage(NuGetFeed feed, NuGetPackage package);

    bool UseCloudStorage();
    int GetMaxRecordsPerPage();
}
