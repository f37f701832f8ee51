/*
 * Serves NuGet v2 feed operations from the database: feed setup and keys, package queries with
 * paging, pushes, downloads and deletions. Packages and feeds are linked through feed-package
 * rows, and FeedPackages loads a feed's packages into memory, where every query and latest-version
 * calculation filters them. Adding or removing a link recomputes the IsLatestVersion and
 * IsAbsoluteLatestVersion flags for that package id. Feed models are cached by feed id, and each
 * change to a feed's id, key or existence removes the cached entry. Package files are either read
 * from build artifact storage or copied into the system storage when pushed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Microsoft.EntityFrameworkCore;
using NuGet.Packaging;
using NuGet.Versioning;

namespace Landedex.Services
{
    /// <summary>
    /// NuGet v2 feeds over the database. A package row can sit in several feeds; its file is the
    /// build artifact it came from, or, for a pushed package, a file in the system artifact
    /// storage under "nuget/".
    /// </summary>
    public class NuGetServiceV2 : INuGetServiceV2
    {
        /// <summary>
        /// Page size used when the settings give no positive value.
        /// </summary>
        private const int DEFAULT_MAX_RECORDS_PER_PAGE = 100;
        /// <summary>
        /// Cached feed models live ten minutes unless a rename, key change or delete removes them
        /// first.
        /// </summary>
        private static readonly TimeSpan FeedCacheTimeout = TimeSpan.FromMinutes(10);

        private INuGetFeedRepository feedRepository;
        private INuGetPackageRepository packageRepository;
        private INuGetFeedPackageRepository feedPackageRepository;
        private IArtifactStorageConfigurationService artifactStorageConfigurationService;
        private ISystemSettingsService systemSettings;
        private IEncryptionService encryptionService;
        private ICacheService cache;
        private IUnitOfWork unitOfWork;

        public NuGetServiceV2(INuGetFeedRepository feedRepository, INuGetPackageRepository packageRepository, INuGetFeedPackageRepository feedPackageRepository,
            IArtifactStorageConfigurationService artifactStorageConfigurationService, ISystemSettingsService systemSettings, IEncryptionService encryptionService,
            ICacheService cache, IUnitOfWork unitOfWork)
        {
            this.feedRepository = feedRepository;
            this.packageRepository = packageRepository;
            this.feedPackageRepository = feedPackageRepository;
            this.artifactStorageConfigurationService = artifactStorageConfigurationService;
            this.systemSettings = systemSettings;
            this.encryptionService = encryptionService;
            this.cache = cache;
            this.unitOfWork = unitOfWork;
        }

        public NuGetFeedModel ToModel(NuGetFeed feed)
        {
            // A null feed gives a null model, which GetCachedFeedById relies on when no row
            // matches.
            if (feed == null) return null;
            // The model carries the decrypted API key. IsPrivateProject is null for an account
            // feed, or when Project was not loaded, and AccountTimeZoneId is null when Account was
            // not loaded.
            return new NuGetFeedModel
            {
                NuGetFeedId = feed.NuGetFeedId,
                Id = feed.FeedId,
                Name = feed.Name,
                AccountId = feed.AccountId,
                ProjectId = feed.ProjectId,
                IsPrivateProject = feed.Project != null ? feed.Project.IsPrivateRepository : (bool?)null,
                ApiKey = feed.ApiKey != null ? encryptionService.Decrypt(feed.ApiKey) : null,
                PublishingEnabled = feed.PublishingEnabled,
                AccountTimeZoneId = feed.Account != null ? feed.Account.TimeZoneId : null,
                Created = feed.Created,
                Updated = feed.Updated
            };
        }

        public async Task<NuGetFeedModel> GetCachedFeedById(string feedId)
        {
            var key = FeedCacheKey(feedId);
            var model = await cache.GetObjectAsync<NuGetFeedModel>(key);
            if (model == null)
            {
                // Account and Project are included so that ToModel can fill the time zone and
                // privacy fields. An unknown feed id is not cached, so each lookup of it queries
                // the database again.
                model = ToModel(feedRepository.GetMany(f => f.FeedId == feedId).Include(f => f.Account).Include(f => f.Project).FirstOrDefault());
                if (model != null)
                {
                    await cache.AddAsync(key, model, FeedCacheTimeout);
                }
            }
            return model;
        }

        /// <summary>
        /// The feed is created on first use, so every account and project has one.
        /// </summary>
        public NuGetFeed GetAccountFeed(Account account)
        {
            // The account feed is the row with no ProjectId. A project feed is matched by
            // ProjectId alone.
            return feedRepository.Get(f => f.AccountId == account.AccountId && f.ProjectId == null) ?? AddAccountFeed(account);
        }

        public NuGetFeed GetProjectFeed(Project project)
        {
            return feedRepository.Get(f => f.ProjectId == project.ProjectId) ?? AddProjectFeed(project);
        }

        public NuGetFeed AddAccountFeed(Account account)
        {
            // AddFeed assigns the generated id and key and saves the feed immediately.
            return AddFeed(new NuGetFeed { Account = account, AccountId = account.AccountId, Name = account.Name });
        }

        public NuGetFeed AddProjectFeed(Project project)
        {
            return AddFeed(new NuGetFeed { AccountId = project.AccountId, Project = project, ProjectId = project.ProjectId, Name = project.Name });
        }

        public void RenameFeed(NuGetFeed feed, string newFeedId)
        {
            // The id must start with a letter or digit, followed only by letters, digits, "_", "."
            // or "-", and be at most 200 characters. For example, "main-feed.1" passes and "-feed"
            // fails.
            if (string.IsNullOrWhiteSpace(newFeedId) || !Regex.IsMatch(newFeedId, "^[A-Za-z0-9][A-Za-z0-9_.-]*$") || newFeedId.Length > 200)
            {
                throw new BusinessLogicException("Feed ID may contain only letters, digits, dots, dashes and underscores.");
            }
            // The feed's own row is excluded, so renaming a feed to its current id is accepted.
            if (feedRepository.Get(f => f.FeedId == newFeedId && f.NuGetFeedId != feed.NuGetFeedId) != null)
            {
                throw new BusinessLogicException("Feed with such ID already exists.");
            }
            var oldFeedId = feed.FeedId;
            feed.FeedId = newFeedId;
            feed.Updated = DateTime.UtcNow;
            Save();
            // The cache is keyed by FeedId, so the entry under the old id is removed after saving.
            // The new id is cached on its next lookup.
            cache.Remove(FeedCacheKey(oldFeedId));
        }

        public async Task DeleteFeed(NuGetFeed feed)
        {
            // ToList materialises the links before the loop, because each DeletePackage call
            // deletes link rows and saves.
            foreach (var feedPackage in feedPackageRepository.GetMany(fp => fp.NuGetFeedId == feed.NuGetFeedId).Include(fp => fp.NuGetPackage).ToList())
            {
                await DeletePackage(feed, feedPackage.NuGetPackage);
            }
            feedRepository.Delete(feed);
            Save();
            // The feed id is still held in memory after the row is deleted, so the cache key can
            // be formed.
            await cache.RemoveAsync(FeedCacheKey(feed.FeedId));
        }

        public Task<NuGetFeed> GenerateApiKey(Account account)
        {
            return GenerateApiKey(GetAccountFeed(account));
        }

        public async Task<NuGetFeed> GenerateApiKey(NuGetFeed feed)
        {
            // Replaces any previous key; only the encrypted form is stored. The cache entry is
            // dropped so that the next lookup returns the new key.
            feed.ApiKey = encryptionService.Encrypt(encryptionService.GenerateApiToken(20));
            feed.Updated = DateTime.UtcNow;
            Save();
            await cache.RemoveAsync(FeedCacheKey(feed.FeedId));
            return feed;
        }

        public Task<IEnumerable<NuGetPackage>> GetPackages(NuGetFeedModel feed, ODataRequestArgs odataArgs)
        {
            return Task.FromResult(Page(Query(feed, odataArgs), odataArgs));
        }

        public Task<int> GetPackagesCount(NuGetFeedModel feed, ODataRequestArgs odataArgs)
        {
            // Counts use the same filter as GetPackages but skip paging, giving the total across
            // all pages.
            return Task.FromResult(Query(feed, odataArgs).Count());
        }

        public Task<IEnumerable<NuGetPackage>> FindPackagesById(NuGetFeedModel feed, string packageId, ODataRequestArgs odataArgs)
        {
            return Task.FromResult(Page(FindById(feed, packageId, odataArgs), odataArgs));
        }

        public Task<int> FindPackagesByIdCount(NuGetFeedModel feed, string packageId, ODataRequestArgs odataArgs)
        {
            return Task.FromResult(FindById(feed, packageId, odataArgs).Count());
        }

        public Task<IEnumerable<NuGetPackage>> SearchPackages(NuGetFeedModel feed, string searchText, string targetFramework, bool includePrerelease, ODataRequestArgs odataArgs)
        {
            return Task.FromResult(Page(Search(feed, searchText, targetFramework, includePrerelease, odataArgs), odataArgs));
        }

        public Task<int> SearchPackagesCount(NuGetFeedModel feed, string searchText, string targetFramework, bool includePrerelease, ODataRequestArgs odataArgs)
        {
            return Task.FromResult(Search(feed, searchText, targetFramework, includePrerelease, odataArgs).Count());
        }

        public Task<IEnumerable<NuGetPackage>> GetUpdates(NuGetFeedModel feed, string packageIds, string versions, bool includePrerelease, bool includeAllVersions, string targetFrameworks, string versionConstraints, ODataRequestArgs odataArgs)
        {
            return Task.FromResult(Page(Updates(feed, packageIds, versions, includePrerelease, includeAllVersions, targetFrameworks, versionConstraints, odataArgs), odataArgs));
        }

        public Task<int> GetUpdatesCount(NuGetFeedModel feed, string packageIds, string versions, bool includePrerelease, bool includeAllVersions, string targetFrameworks, string versionConstraints, ODataRequestArgs odataArgs)
        {
            return Task.FromResult(Updates(feed, packageIds, versions, includePrerelease, includeAllVersions, targetFrameworks, versionConstraints, odataArgs).Count());
        }

        public Task<IEnumerable<string>> GetPackageVersions(NuGetFeedModel feed, string packageId, bool includePrerelease)
        {
            // Versions are ordered by parsed NuGetVersion, so 1.10.0 comes after 1.9.0 rather than
            // in string order.
            return Task.FromResult<IEnumerable<string>>(FeedPackages(feed.NuGetFeedId)
                .Where(p => p.Id.Equals(packageId, StringComparison.OrdinalIgnoreCase) && p.Listed && (includePrerelease || !p.IsPrerelease))
                .OrderBy(p => NuGetVersion.Parse(p.Version))
                .Select(p => p.Version).ToList());
        }

        public Task<NuGetPackage> GetPackage(NuGetFeedModel feed, string packageId, string version)
        {
            return Task.FromResult(FindVersion(FeedPackages(feed.NuGetFeedId), packageId, version));
        }

        public NuGetPackage GetPackageFromDatabase(string feedId, string packageId, string version)
        {
            var feed = feedRepository.Get(f => f.FeedId == feedId);
            // An unknown feed id gives null rather than an exception.
            return feed == null ? null : FindVersion(FeedPackages(feed.NuGetFeedId), packageId, version);
        }

        /// <summary>
        /// A push: the package file goes to the system artifact storage.
        /// </summary>
        public async Task<NuGetPackage> AddPackage(string feedId, string packagePath)
        {
            // A push is checked in order: the feed exists, publishing is enabled, and the version
            // is not already present. The file is written only after all three checks pass.
            var feed = feedRepository.Get(f => f.FeedId == feedId);
            if (feed == null)
            {
                throw new ResourceNotFoundException("NuGet feed '{0}' was not found", feedId);
            }
            if (!feed.PublishingEnabled)
            {
                throw new ForbiddenException("Publishing packages to this feed is disabled.");
            }

            var package = ReadPackage(packagePath);
            // FindVersion compares parsed versions, so pushing "1.0" collides with an existing
            // "1.0.0".
            if (FindVersion(FeedPackages(feed.NuGetFeedId), package.Id, package.Version) != null)
            {
                throw new ResourceAlreadyExistsException($"Package {package.Id} {package.Version} already exists in the feed.");
            }

            var storageConfig = artifactStorageConfigurationService.GetSystemStorageConfiguration();
            // The storage path is lowercased and placed under "nuget". For example, feed "Main"
            // and package Foo 1.2.0 give "main/foo.1.2.0.nupkg".
            var storage = artifactStorageConfigurationService.GetStorageService(storageConfig.ArtifactStorageId);
            package.ArtifactStorageId = storageConfig.ArtifactStorageId;
            package.StoragePath = storage.Combine("nuget", $"{feed.FeedId}/{package.Id}.{package.Version}.nupkg".ToLowerInvariant());
            // The file is copied before the package row and its link are saved.
            using (var source = File.OpenRead(packagePath))
            using (var target = await storage.CreateFile(package.StoragePath))
            {
                await source.CopyToAsync(target);
            }

            AddToFeed(feed, package);
            Save();
            return package;
        }

        /// <summary>
        /// A build artifact published to feeds: the package file stays where the artifact is. A
        /// feed that already has the version is skipped.
        /// </summary>
        public Task<IList<NuGetPackage>> AddPackage(IEnumerable<NuGetFeed> feeds, Artifact artifact, string packagePath)
        {
            // One package object is built and linked to every accepted feed. Its StoragePath
            // points at the build job's artifact folder with any trailing "/" trimmed, so
            // "builds/42/" and "a.nupkg" give "builds/42/a.nupkg".
            var package = ReadPackage(packagePath);
            package.ArtifactId = artifact.ArtifactId;
            package.ArtifactStorageId = artifact.BuildJob.ArtifactStorageId;
            package.StoragePath = artifact.BuildJob.ArtifactsStoragePath.TrimEnd('/') + "/" + artifact.FileName;

            IList<NuGetPackage> added = new List<NuGetPackage>();
            // Null feeds are ignored, and a feed that already has the version only logs a warning.
            foreach (var feed in feeds.Where(f => f != null))
            {
                if (FindVersion(FeedPackages(feed.NuGetFeedId), package.Id, package.Version) != null)
                {
                    Trace.TraceWarning("Package {0} {1} already exists in feed {2}", package.Id, package.Version, feed.FeedId);
                    continue;
                }
                AddToFeed(feed, package);
                // The same package instance is appended once per feed it was added to.
                added.Add(package);
            }
            // Save runs even when no feed accepted the package.
            Save();
            return Task.FromResult(added);
        }

        public async Task<Stream> DownloadPackage(NuGetPackage package)
        {
            var storage = artifactStorageConfigurationService.GetStorageService(package.ArtifactStorageId);
            // Both download counters on this row are incremented and saved after the file stream
            // opens, before the stream is returned to the caller.
            var stream = await storage.ReadFile(package.StoragePath);
            package.DownloadCount++;
            package.VersionDownloadCount++;
            Save();
            return stream;
        }

        public async Task DeletePackage(string feedId, NuGetPackage package)
        {
            var feed = feedRepository.Get(f => f.FeedId == feedId);
            if (feed == null)
            {
                throw new ResourceNotFoundException("NuGet feed '{0}' was not found", feedId);
            }
            await DeletePackage(feed, package);
        }

        /// <summary>
        /// The package leaves the feed; once it is in no feed, its row goes too, and so does its
        /// file when it was pushed rather than built.
        /// </summary>
        public async Task DeletePackage(NuGetFeed feed, NuGetPackage package)
        {
            // Only this feed's link is removed; links from other feeds stay in place.
            feedPackageRepository.Delete(fp => fp.NuGetFeedId == feed.NuGetFeedId && fp.NuGetPackageId == package.NuGetPackageId);
            Save();

            // Checks whether any feed still links to the package. If none does, the package row is
            // deleted.
            if (!feedPackageRepository.GetMany(fp => fp.NuGetPackageId == package.NuGetPackageId).Any())
            {
                // A pushed package has no ArtifactId, and its file is deleted from storage. A
                // built package's file belongs to its artifact and is left in place.
                if (package.ArtifactId == null && package.StoragePath != null && package.ArtifactStorageId != null)
                {
                    var storage = artifactStorageConfigurationService.GetStorageService(package.ArtifactStorageId);
                    await storage.DeleteFile(package.StoragePath);
                }
                packageRepository.Delete(package);
                Save();
            }

            // The latest-version flags are recomputed among the versions left in this feed, which
            // no longer include the removed package.
            UpdateLatestVersions(feed.NuGetFeedId, package.Id);
            Save();
        }

        public bool UseCloudStorage()
        {
            var settings = systemSettings.GetNuGetSettings();
            // Both the setting flag and a non-empty connection string are required.
            return settings.UseStorageForReadingPackages && !string.IsNullOrEmpty(settings.AzureStorageConnectionString);
        }

        public int GetMaxRecordsPerPage()
        {
            var pageSize = systemSettings.GetNuGetSettings().NuGetFeedPageSize;
            // A null, zero or negative page size falls back to 100.
            return pageSize.HasValue && pageSize.Value > 0 ? pageSize.Value : DEFAULT_MAX_RECORDS_PER_PAGE;
        }

        private NuGetFeed AddFeed(NuGetFeed feed)
        {
            // The generated id can later be replaced through RenameFeed. Publishing is on by
            // default.
            feed.FeedId = StringExtensions.GenerateId();
            feed.ApiKey = encryptionService.Encrypt(encryptionService.GenerateApiToken(20));
            feed.PublishingEnabled = true;
            feed.Created = DateTime.UtcNow;
            feedRepository.Add(feed);
            Save();
            return feed;
        }

        private void AddToFeed(NuGetFeed feed, NuGetPackage package)
        {
            // The link is added both to package.Feeds and to the repository.
            var feedPackage = new NuGetFeedPackage { NuGetFeed = feed, NuGetPackage = package };
            package.Feeds.Add(feedPackage);
            feedPackageRepository.Add(feedPackage);
            // Saved before UpdateLatestVersions so that the FeedPackages query sees the new link.
            // Flag changes made afterwards are persisted by the caller's Save.
            Save();
            UpdateLatestVersions(feed.NuGetFeedId, package.Id);
        }

        /// <summary>
        /// IsAbsoluteLatestVersion marks the highest listed version, IsLatestVersion the highest
        /// listed release (non-prerelease) version.
        /// </summary>
        private void UpdateLatestVersions(int nuGetFeedId, string packageId)
        {
            // Versions are matched by id without regard to case. Unlisted versions stay in this
            // list, so their flags are cleared as well.
            var versions = FeedPackages(nuGetFeedId).Where(p => p.Id.Equals(packageId, StringComparison.OrdinalIgnoreCase)).ToList();
            var listed = versions.Where(p => p.Listed).OrderByDescending(p => NuGetVersion.Parse(p.Version)).ToList();
            var absoluteLatest = listed.FirstOrDefault();
            // For example, with listed 1.0.0 and 2.0.0-beta and unlisted 3.0.0, 2.0.0-beta becomes
            // absolute latest, 1.0.0 becomes latest, and 3.0.0 gets neither flag. The flags are
            // set by comparing the entity instances in the loaded list.
            var latest = listed.FirstOrDefault(p => !p.IsPrerelease);
            foreach (var package in versions)
            {
                package.IsAbsoluteLatestVersion = package == absoluteLatest;
                package.IsLatestVersion = package == latest;
            }
        }

        private List<NuGetPackage> FeedPackages(int nuGetFeedId)
        {
            // The packages are materialised, so every later filter, sort and count runs in memory.
            return feedPackageRepository.GetMany(fp => fp.NuGetFeedId == nuGetFeedId).Select(fp => fp.NuGetPackage).ToList();
        }

        private static NuGetPackage FindVersion(IEnumerable<NuGetPackage> packages, string packageId, string version)
        {
            NuGetVersion wanted;
            // A null id or an unparsable version gives null. Matching compares parsed versions,
            // not strings.
            if (packageId == null || !NuGetVersion.TryParse(version, out wanted)) return null;
            return packages.FirstOrDefault(p => p.Id.Equals(packageId, StringComparison.OrdinalIgnoreCase) && NuGetVersion.Parse(p.Version) == wanted);
        }

        private IEnumerable<NuGetPackage> Query(NuGetFeedModel feed, ODataRequestArgs args)
        {
            IEnumerable<NuGetPackage> packages = FeedPackages(feed.NuGetFeedId);
            var filter = args != null ? args.Filter : null;
            // The filter is inspected by substring only. If it mentions both flags, only the
            // IsAbsoluteLatestVersion one applies.
            if (filter != null && filter.Contains("IsAbsoluteLatestVersion"))
            {
                packages = packages.Where(p => p.IsAbsoluteLatestVersion);
            }
            else if (filter != null && filter.Contains("IsLatestVersion"))
            {
                packages = packages.Where(p => p.IsLatestVersion);
            }
            // Picks up a quoted id comparison such as "tolower(Id) eq 'foo'", where the captured
            // group is "foo". The match ignores case.
            var idFilter = filter != null ? Regex.Match(filter, @"Id\)?\s+eq\s+'([^']*)'", RegexOptions.IgnoreCase) : Match.Empty;
            if (idFilter.Success)
            {
                packages = packages.Where(p => p.Id.Equals(idFilter.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
            }
            return packages;
        }

        private IEnumerable<NuGetPackage> FindById(NuGetFeedModel feed, string packageId, ODataRequestArgs args)
        {
            // The id arrives quoted from the request, so the quotes are trimmed: "'Foo'" matches
            // Foo.
            return Query(feed, args).Where(p => p.Id.Equals((packageId ?? "").Trim('\''), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Matches id, title, description and tags; one version per package, the latest release
        /// or, with prereleases, the absolute latest.
        /// </summary>
        private IEnumerable<NuGetPackage> Search(NuGetFeedModel feed, string searchText, string targetFramework, bool includePrerelease, ODataRequestArgs args)
        {
            // Quotes and spaces are trimmed. Empty search text matches every package, and an empty
            // framework applies no framework filter.
            var text = (searchText ?? "").Trim('\'', ' ');
            var framework = (targetFramework ?? "").Trim('\'', ' ');
            // Only one version per package passes, through the latest flags. A package with no
            // recorded frameworks matches any requested framework.
            return Query(feed, args).Where(p => p.Listed
                && (includePrerelease ? p.IsAbsoluteLatestVersion : p.IsLatestVersion)
                && (text.Length == 0 || new[] { p.Id, p.Title, p.Description, p.Tags }.Any(s => s != null && s.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0))
                && (framework.Length == 0 || string.IsNullOrEmpty(p.SupportedFrameworks) || p.SupportedFrameworks.Split('|').Any(f => f.Equals(framework, StringComparison.OrdinalIgnoreCase))));
        }

        /// <summary>
        /// packageIds and versions are "|"-separated and matched by position; versionConstraints,
        /// when given, holds a version range for each position.
        /// </summary>
        private IEnumerable<NuGetPackage> Updates(NuGetFeedModel feed, string packageIds, string versions, bool includePrerelease, bool includeAllVersions, string targetFrameworks, string versionConstraints, ODataRequestArgs args)
        {
            // For example, ids "'A|B'" with versions "'1.0|2.0'" ask for A newer than 1.0 and B
            // newer than 2.0. Lists of different lengths are rejected.
            var ids = (packageIds ?? "").Trim('\'').Split('|');
            var currentVersions = (versions ?? "").Trim('\'').Split('|');
            var constraints = string.IsNullOrEmpty(versionConstraints) ? null : versionConstraints.Trim('\'').Split('|');
            if (ids.Length != currentVersions.Length || (constraints != null && constraints.Length != ids.Length))
            {
                throw new BusinessLogicException("Package ids, versions and version constraints must have the same number of items.");
            }

            var packages = FeedPackages(feed.NuGetFeedId).Where(p => p.Listed && (includePrerelease || !p.IsPrerelease)).ToList();
            var result = new List<NuGetPackage>();
            for (int i = 0; i < ids.Length; i++)
            {
                // For each position, the candidates are versions above the current one that fall
                // inside the range, if a range is given, sorted highest first.
                var current = NuGetVersion.Parse(currentVersions[i]);
                var range = constraints != null && !string.IsNullOrEmpty(constraints[i]) ? VersionRange.Parse(constraints[i]) : null;
                var newer = packages.Where(p => p.Id.Equals(ids[i], StringComparison.OrdinalIgnoreCase))
                    .Select(p => new { Package = p, Version = NuGetVersion.Parse(p.Version) })
                    .Where(p => p.Version > current && (range == null || range.Satisfies(p.Version)))
                    .OrderByDescending(p => p.Version).Select(p => p.Package).ToList();
                // For example, with A at 1.0, versions 1.1, 1.2 and 2.0 in the feed, and the range
                // "[1.0,2.0)", the result is 1.2 alone, or 1.2 then 1.1 when all versions are
                // included.
                result.AddRange(includeAllVersions ? newer : newer.Take(1));
            }
            return result;
        }

        /// <summary>
        /// Ordered by id and version; a skip token (id, version) continues after that package.
        /// </summary>
        private IEnumerable<NuGetPackage> Page(IEnumerable<NuGetPackage> packages, ODataRequestArgs args)
        {
            args = args ?? new ODataRequestArgs();
            // The default order is id without regard to case, then parsed version. DownloadCount
            // and Published orderings replace it entirely.
            var ordered = packages.OrderBy(p => p.Id, StringComparer.OrdinalIgnoreCase).ThenBy(p => NuGetVersion.Parse(p.Version)).AsEnumerable();
            if (args.OrderBy != null && args.OrderBy.StartsWith("DownloadCount", StringComparison.OrdinalIgnoreCase))
            {
                ordered = packages.OrderByDescending(p => p.DownloadCount).ThenBy(p => p.Id, StringComparer.OrdinalIgnoreCase);
            }
            else if (args.OrderBy != null && args.OrderBy.StartsWith("Published", StringComparison.OrdinalIgnoreCase))
            {
                ordered = packages.OrderByDescending(p => p.Published);
            }

            // The skip token keeps only packages after the (id, version) pair in id-then-version
            // order, whichever ordering was chosen.
            if (args.SkipToken != null && args.SkipToken.Length == 2)
            {
                var tokenVersion = NuGetVersion.Parse(args.SkipToken[1].Trim('\''));
                var tokenId = args.SkipToken[0].Trim('\'');
                ordered = ordered.Where(p => string.Compare(p.Id, tokenId, StringComparison.OrdinalIgnoreCase) > 0
                    || (p.Id.Equals(tokenId, StringComparison.OrdinalIgnoreCase) && NuGetVersion.Parse(p.Version) > tokenVersion));
            }

            // The requested Top is capped at the page limit, so Top=500 with a limit of 100
            // returns 100. Skip applies after the skip token filter.
            var top = Math.Min(args.Top ?? GetMaxRecordsPerPage(), GetMaxRecordsPerPage());
            return ordered.Skip(args.Skip).Take(top).ToList();
        }

        private static NuGetPackage ReadPackage(string packagePath)
        {
            using (var reader = new PackageArchiveReader(packagePath))
            {
                var nuspec = reader.NuspecReader;
                var version = nuspec.GetVersion();
                var now = DateTimeOffset.UtcNow;
                var package = new NuGetPackage
                {
                    Id = nuspec.GetId(),
                    Version = version.ToNormalizedString(),
                    VersionNumber = ((long)Math.Min(version.Major, 0xFFFF) << 48) | ((long)Math.Min(version.Minor, 0xFFFF) << 32) | ((long)Math.Min(version.Patch, 0xFFFF) << 16) | (long)Math.Min(version.Revision, 0xFFFF),
                    IsPrerelease = version.IsPrerelease,
                    VersionSpecial = version.Release,
                    Description = nuspec.GetDescription(),
                    Tags = nuspec.GetTags(),
                    Title = nuspec.GetTitle(),
                    Authors = nuspec.GetAuthors(),
                    Owners = nuspec.GetOwners(),
                    IconUrl = nuspec.GetIconUrl(),
                    LicenseUrl = nuspec.GetLicenseUrl(),
                    ProjectUrl = nuspec.GetProjectUrl(),
                    RequireLicenseAcceptance = nuspec.GetRequireLicenseAcceptance(),
                    Summary = nuspec.GetSummary(),
                    ReleaseNotes = nuspec.GetReleaseNotes(),
                    // v2 form: "Id:Range:Framework" entries separated by "|".
                    Dependencies = string.Join("|", nuspec.GetDependencyGroups().SelectMany(g => g.Packages.Any()
                        ? g.Packages.Select(d => $"{d.Id}:{d.VersionRange.ToNormalizedString()}:{(g.TargetFramework.IsAny ? "" : g.TargetFramework.GetShortFolderName())}")
                        : new[] { $"::{g.TargetFramework.GetShortFolderName()}" })),
                    SupportedFrameworks = string.Join("|", reader.GetSupportedFrameworks().Where(f => !f.IsUnsupported).Select(f => f.GetShortFolderName()).Distinct()),
                    MinClientVersion = nuspec.GetMinClientVersion() != null ? nuspec.GetMinClientVersion().ToNormalizedString() : null,
                    Language = nuspec.GetLanguage(),
                    Copyright = nuspec.GetCopyright(),
                    Listed = true,
                    Published = now,
                    LastUpdated = now,
                    Created = now
                };
                // The file is opened a second time to hash its full contents. The Base64 SHA-512
                // hash and the byte length are stored with the package.
                using (var stream = File.OpenRead(packagePath))
                {
                    package.PackageHash = Convert.ToBase64String(SHA512.HashData(stream));
                    package.PackageHashAlgorithm = "SHA512";
                    package.PackageSize = stream.Length;
                }
                return package;
            }
        }

        private static string FeedCacheKey(string feedId)
        {
            // The same key format is used when adding and removing entries, so a feed's cache
            // entry is always found under its current FeedId.
            return $"nuget_feed_{feedId}";
        }

        private void Save()
        {
            unitOfWork.Commit();
        }
    }
}
