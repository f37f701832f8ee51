/*
 * Manages build cache configurations for accounts, storing each one's settings as encrypted JSON
 * and keeping three cache-service entries in step with the database. The first is a per-account
 * hash of full models keyed by id, the second a per-id detail entry that expires after 24 hours,
 * and the third a per-account-and-name entry that expires after 60 minutes. Write methods commit
 * through the unit of work before they update those entries. GetCacheService resolves an
 * IBuildCacheService keyed by the configuration's CacheType and initialises it with the model, and
 * DeleteProjectCache uses that path to clear one project from every applicable cache.
 */
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Autofac;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Landedex.Services;

public class BuildCacheConfigurationService : IBuildCacheConfigurationService
{
    /// <summary>
    /// Hash key per account whose fields are BuildCacheId strings and whose values are full models
    /// with decrypted settings; account 7 gives "account_build_caches_7".
    /// </summary>
    private const string ACCOUNT_BUILD_CACHES_KEY = "account_build_caches_{0}";
    /// <summary>
    /// Detail key built from the id alone, so GetCacheConfiguration can find a configuration
    /// without knowing its account.
    /// </summary>
    private const string BUILD_CACHE_KEY = "build_cache_{0}";
    /// <summary>
    /// Name lookup key per account, e.g. account 7 and name "ci" give "account_build_cache_7_ci";
    /// its value holds only the id and name.
    /// </summary>
    private const string ACCOUNT_BUILD_CACHE_BY_NAME_KEY = "account_build_cache_{0}_{1}";

    private IAccountQuotasService accountQuotasService;
    private IBuildCacheRepository buildCacheRepository;
    private IBuildCacheSettingsRepository buildCacheSettingsRepository;
    private IBuildJobRepository buildJobRepository;
    private IUnitOfWork unitOfWork;
    private IEncryptionService encryptionService;
    private ILifetimeScope scope;
    private ICacheService cache;
    /// <summary>
    /// Used only for the per-id detail entry; the name entries use 60 minutes and the hash is
    /// written with no expiry here.
    /// </summary>
    private readonly TimeSpan BUILD_CACHE_KEY_TIMEOUT = TimeSpan.FromHours(24);

    public BuildCacheConfigurationService(IAccountQuotasService accountQuotasService, 
                                          IBuildCacheRepository buildCacheRepository,
                                          IBuildCacheSettingsRepository buildCacheSettingsRepository,
                                          IBuildJobRepository buildJobRepository,
                                          IUnitOfWork unitOfWork,
                                          IEncryptionService encryptionService,
                                          ILifetimeScope scope,
                                          ICacheService cache)
    {
        this.accountQuotasService = accountQuotasService;
        this.buildCacheRepository = buildCacheRepository;
        this.buildCacheSettingsRepository = buildCacheSettingsRepository;
        this.buildJobRepository = buildJobRepository;
        this.unitOfWork = unitOfWork;
        this.encryptionService = encryptionService;
        this.scope = scope;
        this.cache = cache;
    }

    /// <summary>
    /// The first ToList runs the filtered, name-ordered query before mapping, so ToListModel runs
    /// in memory; the results carry no settings or timestamps.
    /// </summary>
    public IList<BuildCacheConfigurationModel> GetCaches(Account account)
    {   
        return buildCacheRepository.GetMany(entity => entity.AccountId == account.AccountId && entity.IsDeleted == false)
                                   .OrderBy(entity => entity.Name)
                                   .ToList()
                                   .Select(entity => ToListModel(entity))
                                   .ToList();
    }

    /// <summary>
    /// A missing row, a deleted row and another account's row all give the same not-found
    /// exception.
    /// </summary>
    public BuildCacheConfigurationModel GetCache(Account account, int buildCacheId)
    {
        BuildCache entity = buildCacheRepository.Get(e => e.AccountId == account.AccountId && e.BuildCacheId == buildCacheId && e.IsDeleted == false);
        if (entity == null)
        {
            throw new ResourceNotFoundException("Build cache configuration not found or access denied.");
        }

        return ToModel(entity);
    }

    /// <summary>
    /// Copies only id, name and type; AccountId, Settings and timestamps keep their defaults.
    /// </summary>
    BuildCacheConfigurationModel ToListModel(BuildCache entity)
    {
        var result = new BuildCacheConfigurationModel 
        {
            BuildCacheId = entity.BuildCacheId, 
            Name = entity.Name,            
            CacheType = entity.CacheType
        };

        return result;
    }

    /// <summary>
    /// Adds the decrypted settings, deserialized as an untyped object, so entity.Settings must be
    /// loaded and non-null.
    /// </summary>
    BuildCacheConfigurationModel ToModel(BuildCache entity)
    {
        BuildCacheConfigurationModel result = ToListModel(entity);
        result.AccountId = entity.AccountId;
        result.Settings = JsonUtility.Deserialize<object>(encryptionService.Decrypt(entity.Settings.SettingsJson));
        result.Created = entity.Created;
        result.Updated = entity.Updated;

        return result;
    }

    public void AddCache(Account account, AddBuildCacheConfigurationRequest request)
    {
        if (request.Name == null)
        {
            throw new ArgumentNullException("name");
        }

        // This check also sees soft-deleted rows; DeleteCache suffixes their names so that a freed
        // name can pass here.
        if (buildCacheRepository.Get(e => e.Name == request.Name && e.AccountId == account.AccountId) != null)
        {
            throw new ArgumentException("Build cache with specified name already exists.");
        }

        var entity = new BuildCache
        {
            Account = account,
            Name = request.Name, 
            CacheType = request.CacheType,
            Settings = new BuildCacheSettings
            {
                SettingsJson = encryptionService.Encrypt(JsonUtility.Serialize(request.Settings, false))
            },
            Created = DateTime.UtcNow
        };

        buildCacheRepository.Add(entity);

        // ToModel runs after Save, and the id it reads keys both the hash field and the detail
        // entry.
        Save();

        // create cache
        AddOrUpdateToCache(account, ToModel(entity));
    }

    public void UpdateCache(Account account, UpdateBuildCacheConfigurationRequest request)
    {
        if (request.Name == null)
        {
            throw new ArgumentNullException("name");
        }        
    
        // Excluding the row being updated lets a request keep its current name; CacheType is never
        // changed by an update.
        if (buildCacheRepository.Get(e => e.Name == request.Name && e.AccountId == account.AccountId && e.BuildCacheId != request.BuildCacheId) != null)
        {
            throw new ArgumentException("Build cache with specified name already exists.");
        }

        var entity = buildCacheRepository.Get(entity => entity.AccountId == account.AccountId && entity.BuildCacheId == request.BuildCacheId && !entity.IsDeleted);
        if (entity == null)
        {
            throw new ResourceNotFoundException("Build cache configuration not found or access denied.");
        }

        // Drops the name entry under the old name before renaming; otherwise FindCacheByName could
        // return this id under the old name for up to 60 minutes, and the entry for the new name
        // is filled on its next lookup.
        cache.Remove(string.Format(ACCOUNT_BUILD_CACHE_BY_NAME_KEY, account.AccountId, entity.Name));

        entity.Name = request.Name;
        // Settings are replaced whole, not merged with the stored ones.
        entity.Settings.SettingsJson = encryptionService.Encrypt(JsonUtility.Serialize(request.Settings, false));
        entity.Updated = DateTime.UtcNow;
        Save();

        // update cache
        AddOrUpdateToCache(account, ToModel(entity));
    }

    public void DeleteCache(Account account, int buildCacheId)
    {
        var entity = buildCacheRepository.Get(entity => entity.AccountId == account.AccountId && entity.BuildCacheId == buildCacheId && !entity.IsDeleted);
        if (entity == null)
        {
            throw new ResourceNotFoundException("Build cache configuration not found or access denied.");
        }

        cache.Remove(string.Format(ACCOUNT_BUILD_CACHE_BY_NAME_KEY, account.AccountId, entity.Name));

        // Appends 32 hex digits, so "ci" becomes "ci_" plus a GUID and AddCache can reuse "ci".
        entity.Name += "_" + Guid.NewGuid().ToString("N");
        entity.IsDeleted = true;        
        entity.Updated = DateTime.UtcNow;
        Save();

        // delete from cache
        RemoveFromCache(account, buildCacheId);
    }

    /// <summary>
    /// Read-through for an account's hash; an empty hash counts as a miss, so an account with no
    /// configurations queries the repository on every call.
    /// </summary>
    IList<BuildCacheConfigurationModel> GetCachedCacheConfigurations(int accountId)
    {
        string cacheKey = string.Format(ACCOUNT_BUILD_CACHES_KEY, accountId);
        var result = cache.GetHashValues<BuildCacheConfigurationModel>(cacheKey);
        if (result == null || result.Count == 0)
        {
            // Include loads Settings because ToModel decrypts them for every row.
            result = buildCacheRepository.GetMany(s => s.AccountId == accountId && !s.IsDeleted)
                                         .Include(c => c.Settings)
                                         .ToList()
                                         .Select(e => ToModel(e))
                                         .ToList();

            if (result.Count > 0)
            {
                // Writes one field per configuration id in a single HashAdd.
                cache.HashAdd(cacheKey, result.Select(bc => new CacheHashEntry { FieldName = bc.BuildCacheId.ToString(), Value = bc}));
            }
        }
        
        return result;
    }

    /// <summary>
    /// This writes the list-hash entry when the list is cached, so a list that is not cached is
    /// loaded whole on its next read, and drops the per-id detail entry, so GetCacheConfiguration
    /// reloads the new settings on its next call.
    /// </summary>
    void AddOrUpdateToCache(Account account, BuildCacheConfigurationModel cacheModel)
    {
        var cachesKey = string.Format(ACCOUNT_BUILD_CACHES_KEY, account.AccountId);
        if (cache.GetHashValues<BuildCacheConfigurationModel>(cachesKey)?.Count > 0)
        {
            cache.HashAdd(cachesKey, cacheModel.BuildCacheId.ToString(), cacheModel);
        }

        // delete detail cache model if exists
        cache.Remove(string.Format(BUILD_CACHE_KEY, cacheModel.BuildCacheId));
    }

    /// <summary>
    /// Removes the hash field and the detail entry; DeleteCache has already dropped the name entry.
    /// </summary>
    void RemoveFromCache(Account account, int buildCacheId)
    {
        cache.HashRemove(string.Format(ACCOUNT_BUILD_CACHES_KEY, account.AccountId), buildCacheId.ToString());

        // delete detail cache model if exists
        cache.Remove(string.Format(BUILD_CACHE_KEY, buildCacheId));
    }

    /// <summary>
    /// Returns null instead of throwing; a miss is not cached, so unknown names hit the repository
    /// on every call, and name equality is left to the query, unlike the ignore-case match in
    /// FindCacheConfiguration.
    /// </summary>
    public async Task<BuildCacheConfigurationModel> FindCacheByName(int accountId, string cacheName)
    {
        string cacheKey = string.Format(ACCOUNT_BUILD_CACHE_BY_NAME_KEY, accountId, cacheName);
        var result = await cache.GetObjectAsync<BuildCacheConfigurationModel>(cacheKey);
        if (result == null)
        {
            var cacheEntity = buildCacheRepository.Get(c => c.AccountId == accountId && c.Name == cacheName && !c.IsDeleted);
            if (cacheEntity != null)
            {
                result = new BuildCacheConfigurationModel
                {
                    BuildCacheId = cacheEntity.BuildCacheId,
                    Name = cacheEntity.Name
                };

                // Only the id and name are cached, so callers needing settings must use another
                // path.
                await cache.AddAsync(cacheKey, result, TimeSpan.FromMinutes(60));
            }
        }        

        return result;
    }

    /// <summary>
    /// Checks the account's own configurations only when AllowCustomBuildEnvironment is set, then
    /// account 1's unless the account is an admin; an admin without that flag therefore always gets
    /// the exception.
    /// </summary>
    public BuildCacheConfigurationModel FindCacheConfiguration(Account account, string cacheName)
    {
        BuildCacheConfigurationModel result = null;

        if (account.AllowCustomBuildEnvironment)
        {
            // The match ignores case, so "CI" finds "ci"; a null cacheName throws from Equals once
            // any configuration is checked.
            result = GetCachedCacheConfigurations(account.AccountId).FirstOrDefault(c => cacheName.Equals(c.Name, StringComparison.OrdinalIgnoreCase));
        }

        if (result == null && !account.IsAdmin)
        {
            result = GetCachedCacheConfigurations(1).FirstOrDefault(c => cacheName.Equals(c.Name, StringComparison.OrdinalIgnoreCase));
        }

        if (result == null)
        {
            throw new Exception("Build cache '" + cacheName + "' not found or access denied.");
        }

        return result;
    }

    /// <summary>
    /// A null id gives a null service without any lookup.
    /// </summary>
    public IBuildCacheService GetCacheService(int? buildCacheId)
    {
        if (buildCacheId.HasValue)
        {
            var cacheConfiguration = GetCacheConfiguration(buildCacheId.Value);
            return GetCacheService(cacheConfiguration);
        }

        return null;
    }

    BuildCacheConfigurationModel GetCacheConfiguration(int buildCacheId)
    {
        string key = string.Format(BUILD_CACHE_KEY, buildCacheId);
        var result = cache.GetObject<BuildCacheConfigurationModel>(key);
        if (result == null)
        {
            // No account or IsDeleted filter, so any id resolves, including a soft-deleted one.
            var entity = buildCacheRepository.Get(entity => entity.BuildCacheId == buildCacheId);
            if (entity == null)
            {
                throw new Exception("Build cache not found or access denied.");
            }

            result = ToModel(entity);
            cache.Add(key, result, BUILD_CACHE_KEY_TIMEOUT);
        }

        return result;
    }

    IBuildCacheService GetCacheService(BuildCacheConfigurationModel cacheConfig)
    {
        // Autofac throws if no component is registered for this CacheType; Init receives the full
        // model with decrypted settings.
        var service = scope.ResolveKeyed<IBuildCacheService>(cacheConfig.CacheType);        
        service.Init(cacheConfig);

        return service;
    }

    /// <summary>
    /// Account 1's configurations are always added here, admin or not, unlike
    /// FindCacheConfiguration.
    /// </summary>
    public async Task DeleteProjectCache(Project project)
    {
        Account account = project.Account;

        // List of caches configured for account and default site cache
        var caches = new List<BuildCacheConfigurationModel>();

        if (account.AllowCustomBuildEnvironment)
        {
            // configured account level caches
            caches.AddRange(GetCachedCacheConfigurations(account.AccountId));
        }

        // default site level cache per account cache name
        caches.AddRange(GetCachedCacheConfigurations(1));

        // Inside this loop "cache" names the model and hides the cache service field.
        foreach (BuildCacheConfigurationModel cache in caches)
        {
            // Resolving sits outside the try, so a resolve failure stops the loop; a DeleteCache
            // failure for one cache is only logged.
            var cacheService = GetCacheService(cache);
            try
            {
                await cacheService.DeleteCache(project);
            }
            catch (Exception e)
            {
                // Only the exception message is logged, not the stack trace.
                Trace.TraceWarning("Error deleting project cache (projectId={0}, buildCacheId={1}): {2}", project.ProjectId, cache.BuildCacheId, e.Message);
            }
        }
    }

    /// <summary>
    /// Collects every distinct cache id used by the project's build jobs; nulls are filtered out,
    /// though the element type stays int?.
    /// </summary>
    public IList<int?> GetProjectCacheIds(int projectId)
    {
        return buildJobRepository.GetMany(bj => bj.Build.ProjectId == projectId)
                                 .Select(bj => bj.BuildCacheId)                         
                                 .Distinct()
                                 .Where(id => id.HasValue)
                                 .ToList();
    }

    /// <summary>
    /// AddOrUpdateToCache and RemoveFromCache run only after this returns.
    /// </summary>
    void Save()
    {
        unitOfWork.Commit();
    }
}
