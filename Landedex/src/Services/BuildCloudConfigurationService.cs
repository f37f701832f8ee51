/*
 * Manages an account's build clouds. It reads cloud entities with their groups and encrypted
 * settings and turns them into models with a status, load and job count worked out at read time.
 * Writes commit through the unit of work and then drop the cached account lists, so the next read
 * rebuilds them; adding, updating and deleting a cloud then resolve the provider registered for
 * the cloud type and notify it. The cache keeps a per-account hash of models beside a per-account
 * hash of job counters, so increments and decrements change one field without a rebuild. Host
 * agents report availability as an expiring cache key, which status and free-worker counts read.
 * Group selection filters a group's clouds and orders them by the group's distribution strategy.
 */
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Utilities;
using Autofac;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Landedex.Services;

/// <summary>
/// Build clouds over the repositories. A cloud's settings are stored encrypted; its failure and
/// fallback settings are also kept in the cloud's own columns. Status and load are worked out when
/// a cloud is read: host-agent clouds are online while their last availability report lives.
/// </summary>
public class BuildCloudConfigurationService : IBuildCloudConfigurationService
{
    /// <summary>
    /// Per-account hash of cloud models with the cloud id as field name. SaveAccountCloudsCache
    /// fills it, and InvalidateAccountCloudsCache removes it together with the jobs hash.
    /// </summary>
    private const string ACCOUNT_CLOUDS_KEY = "account_clouds_{0}";
    /// <summary>
    /// Per-account hash of running-job counters, stored as strings by cloud id. It is kept apart
    /// from the models so that increments and decrements touch only one field.
    /// </summary>
    private const string ACCOUNT_CLOUDS_JOBS_KEY = "account_clouds_jobs_{0}";
    /// <summary>
    /// Single-cloud configuration cached by GetCloudConfiguration for BUILD_CLOUD_KEY_TIMEOUT.
    /// ForgetCloud removes it when the cloud is updated or deleted.
    /// </summary>
    private const string BUILD_CLOUD_KEY = "build_cloud_{0}";
    /// <summary>
    /// Holds the worker count a host agent last reported as available. Its existence is what keeps
    /// a host-agent cloud out of Offline in GetStatus, and GetFreeWorkers reads its value.
    /// </summary>
    private const string CLOUD_AVAILABILITY_KEY = "build_cloud_availability_{0}";
    /// <summary>
    /// Keyed by account and lowercased group name, so names that differ only in case share one
    /// rotation.
    /// </summary>
    private const string CLOUD_GROUP_ROUND_ROBIN_KEY = "cloud_group_round_robin_{0}_{1}";
    /// <summary>
    /// Only formatted and handed out by GetAccountCloudsMutex; this class takes no lock on it
    /// itself.
    /// </summary>
    private const string ACCOUNT_CLOUDS_MUTEX = "account_clouds_mutex_{0}";
    /// <summary>
    /// Reservation of worker slot N for an account, read as a hash with BuildCloudId and JobId
    /// fields in GetDistributedLimitsConcurrent.
    /// </summary>
    private const string WORKER_KEY = "worker:{0}:{1}";
    /// <summary>
    /// One global key rather than one per account, as the metadata URL is a system-wide setting.
    /// </summary>
    private const string IMAGE_BUILDER_METADATA_KEY = "image_builder_metadata";
    private readonly TimeSpan BUILD_CLOUD_KEY_TIMEOUT = TimeSpan.FromHours(24);

    // Clouds whose workers a host agent keeps; the others are run by the server itself.
    private static readonly string[] HostAgentCloudTypes = { BuildCloudType.Process, BuildCloudType.Docker, BuildCloudType.HyperV, BuildCloudType.Parallels, BuildCloudType.VMware };

    private IBuildCloudRepository buildCloudRepository;
    private IBuildCloudGroupRepository buildCloudGroupRepository;
    private IBuildCloudJobRepository buildCloudJobRepository;
    private IBuildJobRepository buildJobRepository;
    private IUnitOfWork unitOfWork;
    private IEncryptionService encryptionService;
    private ISystemSettingsService systemSettings;
    /// <summary>
    /// Resolves cloud providers keyed by the cloud type string, and resolves the account user
    /// service on demand in AddCloudWizard.
    /// </summary>
    private ILifetimeScope scope;
    private ICacheService cache;

    public BuildCloudConfigurationService(IBuildCloudRepository buildCloudRepository,
                                          IBuildCloudGroupRepository buildCloudGroupRepository,
                                          IBuildCloudJobRepository buildCloudJobRepository,
                                          IBuildJobRepository buildJobRepository,
                                          IUnitOfWork unitOfWork,
                                          IEncryptionService encryptionService,
                                          ISystemSettingsService systemSettings,
                                          ILifetimeScope scope,
                                          ICacheService cache)
    {
        this.buildCloudRepository = buildCloudRepository;
        this.buildCloudGroupRepository = buildCloudGroupRepository;
        this.buildCloudJobRepository = buildCloudJobRepository;
        this.buildJobRepository = buildJobRepository;
        this.unitOfWork = unitOfWork;
        this.encryptionService = encryptionService;
        this.systemSettings = systemSettings;
        this.scope = scope;
        this.cache = cache;
    }

    /// <summary>
    /// The projection selects only id and name, so no settings are decrypted, no job counts are
    /// queried and no status is worked out.
    /// </summary>
    public IList<BuildCloudModel> GetCloudNames(Account account)
    {
        return buildCloudRepository.GetMany(c => c.AccountId == account.AccountId && !c.IsDeleted)
                                   .OrderBy(c => c.Name)
                                   .Select(c => new BuildCloudModel { BuildCloudId = c.BuildCloudId, Name = c.Name })
                                   .ToList();
    }

    public IList<BuildCloudConfigurationModel> GetCloudsNew(Account account)
    {
        // Sorting happens on the built models, after GetClouds has already materialized them.
        return GetClouds(c => c.AccountId == account.AccountId && !c.IsDeleted).OrderBy(c => c.Name).ToList();
    }

    public BuildCloudConfigurationModel GetCloud(Account account, int buildCloudId)
    {
        // Filtering on the account as well as the id means another account's cloud gives the same
        // not-found error as a missing one.
        var cloud = GetClouds(c => c.AccountId == account.AccountId && c.BuildCloudId == buildCloudId && !c.IsDeleted).FirstOrDefault();
        if (cloud == null)
        {
            throw new ResourceNotFoundException("Build cloud not found or access denied.");
        }
        return cloud;
    }

    /// <summary>
    /// Live status and job count; a deleted cloud is still found, as its running jobs refer to it.
    /// </summary>
    public BuildCloudConfigurationModel GetCloudById(int buildCloudId)
    {
        // Neither the account nor IsDeleted is filtered; the result is null when no cloud has that
        // id.
        return GetClouds(c => c.BuildCloudId == buildCloudId).FirstOrDefault();
    }

    public IList<BuildCloudJobModel> GetCloudJobsNew(Account account, int buildCloudId)
    {
        // Called only for its check, which throws ResourceNotFoundException unless the cloud is
        // the account's and is not deleted; the result is discarded.
        GetCloud(account, buildCloudId);

        // Jobs are listed oldest first. The projection reaches through Account, Project, Build and
        // BuildJob.Job for the display fields.
        return buildCloudJobRepository.GetMany(j => j.BuildCloudId == buildCloudId)
                                      .OrderBy(j => j.Created)
                                      .Select(j => new BuildCloudJobModel
                                      {
                                          JobId = j.JobId,
                                          AccountName = j.Account.Name,
                                          ProjectSlug = j.Project.Slug,
                                          BuildId = j.BuildId,
                                          BuildVersion = j.Build.Version,
                                          JobStatus = j.BuildJob.Job.Status,
                                          Created = j.Created,
                                          Updated = j.Updated,
                                          IsPrivate = j.Project.IsPrivateRepository
                                      })
                                      .ToList();
    }

    public BuildCloudConfigurationModel GetCloudByGroupName(int accountId, string cloudOrGroupName)
    {
        // Given the ordering in GetCloudsByGroupName, this is the cloud with exactly that name or,
        // when there is none, the group member with the lowest id; it is null when nothing
        // matches.
        return GetCloudsByGroupName(accountId, cloudOrGroupName).FirstOrDefault();
    }

    /// <summary>
    /// Names and groups match without regard to case. A cloud of that name comes first, as the
    /// head whose settings serve the group, then the group's clouds in the order they were added.
    /// </summary>
    public IList<BuildCloudConfigurationModel> GetCloudsByGroupName(int accountId, string cloudOrGroupName)
    {
        // Lowercasing both sides gives the case-insensitive match, and a null name is treated as
        // empty instead of throwing.
        var name = (cloudOrGroupName ?? "").ToLower();

        return GetClouds(c => c.AccountId == accountId && !c.IsDeleted && (c.Name.ToLower() == name || c.Groups.Any(g => g.Name.ToLower() == name)))
            .OrderBy(c => c.Name.ToLower() == name ? 0 : 1)
            .ThenBy(c => c.BuildCloudId)
            .ToList();
    }

    public IList<BuildCloudConfigurationModel> GetAccountCloudsForCache(int accountId)
    {
        // Returns the same models as GetCloudsNew, unsorted, in the form SaveAccountCloudsCache
        // stores.
        return GetClouds(c => c.AccountId == accountId && !c.IsDeleted);
    }

    /// <summary>
    /// Empty when nothing is cached. Job counts come from the counters that the increments and
    /// decrements keep.
    /// </summary>
    public async Task<IList<BuildCloudConfigurationModel>> GetAccountCloudsCache(int accountId)
    {
        var clouds = await cache.GetHashValuesAsync<BuildCloudConfigurationModel>(string.Format(ACCOUNT_CLOUDS_KEY, accountId));
        // Counters are read separately from the models because increments and decrements change
        // them between rebuilds.
        var counters = (await cache.HashGetStringEntriesAsync(string.Format(ACCOUNT_CLOUDS_JOBS_KEY, accountId))).ToDictionary(e => e.FieldName, e => e.Value);

        foreach (var cloud in clouds)
        {
            // A cloud with no counter field keeps the BuildJobsCount and Load that were stored
            // with its model.
            if (counters.TryGetValue(cloud.BuildCloudId.ToString(), out var count))
            {
                cloud.BuildJobsCount = int.Parse(count);
                // Load is recomputed from the fresher count; for example, capacity 4 with counter
                // 3 gives 75.
                cloud.Load = GetLoad(cloud);
            }
        }

        return clouds;
    }

    public async Task SaveAccountCloudsCache(int accountId, IList<BuildCloudConfigurationModel> clouds)
    {
        // Both hashes are written from the same list, so the counters start at the job counts the
        // models were built with.
        await cache.HashAddAsync(string.Format(ACCOUNT_CLOUDS_KEY, accountId), clouds.Select(c => new CacheHashEntry { FieldName = c.BuildCloudId.ToString(), Value = c }));
        await cache.HashAddStringsAsync(string.Format(ACCOUNT_CLOUDS_JOBS_KEY, accountId), clouds.Select(c => new CacheHashEntry<string> { FieldName = c.BuildCloudId.ToString(), Value = c.BuildJobsCount.ToString() }));
    }

    /// <summary>
    /// The configuration the cloud services run on, cached for a day and dropped when the cloud
    /// changes; null when there is no such cloud.
    /// </summary>
    public BuildCloudConfigurationModel GetCloudConfiguration(int buildCloudId)
    {
        var key = string.Format(BUILD_CLOUD_KEY, buildCloudId);
        // The cached model is the one built at caching time, so its Status, Load and job count
        // stay as they were until the key expires or ForgetCloud removes it.
        var result = cache.GetObject<BuildCloudConfigurationModel>(key);
        if (result == null)
        {
            result = GetCloudById(buildCloudId);
            if (result != null)
            {
                // An id with no cloud is not cached, so each lookup of it queries the repository
                // again.
                cache.Add(key, result, BUILD_CLOUD_KEY_TIMEOUT);
            }
        }

        return result;
    }

    public IList<BuildCloudConfigurationModel> GetCloudsByAuthorizationToken(string authorizationToken)
    {
        // A null or empty token returns an empty list instead of querying for clouds that have no
        // token.
        if (string.IsNullOrEmpty(authorizationToken))
        {
            return new List<BuildCloudConfigurationModel>();
        }

        return GetClouds(c => c.HostAuthorizationToken == authorizationToken && !c.IsDeleted);
    }

    public Task<int> IncrementBuildJobsCounter(int accountId, int buildCloudId)
    {
        // Returns the counter's value after the increment.
        return cache.HashIncrementAsync(string.Format(ACCOUNT_CLOUDS_JOBS_KEY, accountId), buildCloudId.ToString());
    }

    /// <summary>
    /// The counter does not go below zero.
    /// </summary>
    public async Task<int> DecrementBuildJobsCounter(int accountId, int buildCloudId)
    {
        var key = string.Format(ACCOUNT_CLOUDS_JOBS_KEY, accountId);
        // The decrement comes first and the clamp second; for example, a counter at 0 goes to -1,
        // the field is rewritten as "0" and 0 is returned.
        var count = await cache.HashIncrementAsync(key, buildCloudId.ToString(), -1);
        if (count < 0)
        {
            await cache.HashAddStringAsync(key, buildCloudId.ToString(), "0");
            count = 0;
        }

        return count;
    }

    public Task InvalidateAccountCloudsCache(int accountId)
    {
        // Both hashes are removed together, so models and counters are rebuilt from the same data
        // on the next save.
        return cache.RemoveAsync(new[] { string.Format(ACCOUNT_CLOUDS_KEY, accountId), string.Format(ACCOUNT_CLOUDS_JOBS_KEY, accountId) });
    }

    /// <summary>
    /// Gives what a new host needs to join: the server URL, the account and an API token of the
    /// member, and the image scripts in Base64.
    /// </summary>
    public Task<AddBuildCloudWizardResults> AddCloudWizard(AccountUser membership, AddBuildCloudWizardRequest request)
    {
        // The plan check runs first, so an account without custom build environments gets
        // AccountPlanException before the type is checked.
        CheckAccountPlan(membership.Account);

        // A missing CloudType, a null Value, or a type with no keyed IBuildCloudService
        // registration all raise BuildManagerException.
        if (request.CloudType?.Value == null || !scope.IsRegisteredWithKey<IBuildCloudService>(request.CloudType.Value))
        {
            throw new BuildManagerException($"Unknown build cloud type '{request.CloudType?.Value}'.");
        }

        // Nothing is stored and nothing is awaited; the wizard only assembles values, including an
        // API token resolved through IAccountUserService for the member.
        return Task.FromResult(new AddBuildCloudWizardResults
        {
            LandeDexUrl = systemSettings.GetGeneralSettings().ApplicationUrl,
            AccountName = membership.Account.Name,
            ApiToken = scope.Resolve<IAccountUserService>().GetApiToken(membership).Token,
            BuildImageCustomScriptBase64 = ToBase64(request.BuildImageCustomScript),
            BuildImageCustomScriptAfterRebootBase64 = ToBase64(request.BuildImageCustomScriptAfterReboot)
        });
    }

    public async Task AddCloud(Account account, AddBuildCloudConfigurationRequest request)
    {
        CheckAccountPlan(account);

        if (string.IsNullOrEmpty(request.Name))
        {
            // The parameter name is passed as "name".
            throw new ArgumentNullException("name");
        }

        // Names must be unique among the account's non-deleted clouds; deleted clouds keep their
        // names without blocking reuse.
        if (buildCloudRepository.Get(c => c.AccountId == account.AccountId && c.Name == request.Name && !c.IsDeleted) != null)
        {
            throw new AccountCloudExistsException($"Build cloud with name '{request.Name}' already exists.");
        }

        // A host token may be shared by several clouds of one account, whose host group
        // GetCloudHostGroupName then shares, but it is refused when another account's live cloud
        // already uses it.
        if (!string.IsNullOrEmpty(request.HostAuthorizationToken)
            && buildCloudRepository.Get(c => c.AccountId != account.AccountId && c.HostAuthorizationToken == request.HostAuthorizationToken && !c.IsDeleted) != null)
        {
            throw new BuildCloudException("Build cloud with the same host group already exists.");
        }

        // Checked before the entity is built, so an unknown type leaves nothing added.
        if (!scope.IsRegisteredWithKey<IBuildCloudService>(request.CloudType))
        {
            throw new BuildCloudProviderNotFoundException($"No build cloud provider for type '{request.CloudType}'.");
        }

        // Settings starts as an empty entity so that SetCloud has a row to write the encrypted
        // SettingsJson into.
        var entity = new BuildCloud
        {
            Account = account,
            CloudType = request.CloudType,
            Settings = new BuildCloudSettings(),
            Created = DateTime.UtcNow
        };
        SetCloud(entity, request.Name, request.GroupName, request.GroupDistributionStrategy, request.HostAuthorizationToken,
            request.WorkersCapacity, request.Disabled, request.PlannedShutdownTimeFormatted, request.Settings);

        buildCloudRepository.Add(entity);
        // The commit must come before GetCloudById so that the generated id exists and the model
        // can be read back with its groups and settings.
        unitOfWork.Commit();

        await InvalidateAccountCloudsCache(account.AccountId);
        // The provider receives the model as stored, after the account lists have been dropped.
        await GetCloudService(GetCloudById(entity.BuildCloudId)).OnCloudAdded();
    }

    public async Task UpdateCloud(Account account, UpdateBuildCloudConfigurationRequest request)
    {
        if (string.IsNullOrEmpty(request.Name))
        {
            throw new ArgumentException("Build cloud name is required.");
        }

        if (request.WorkersCapacity < 0)
        {
            throw new ArgumentException("Workers capacity cannot be negative.");
        }

        // The cloud itself is excluded, so keeping its own name is not a clash; unlike AddCloud, a
        // clash here throws ArgumentException.
        if (buildCloudRepository.Get(c => c.AccountId == account.AccountId && c.Name == request.Name && c.BuildCloudId != request.BuildCloudId && !c.IsDeleted) != null)
        {
            throw new ArgumentException($"Build cloud with name '{request.Name}' already exists.");
        }

        var entity = GetCloudEntity(account, request.BuildCloudId);
        // The original configuration is read before any change or commit and is handed to
        // OnCloudUpdated, so the provider can compare the old settings with the new.
        var originalConfig = GetCloudById(entity.BuildCloudId);

        // Existing groups are deleted and SetCloud creates them again from request.GroupName; the
        // loop iterates over a copy of the collection.
        foreach (var group in entity.Groups.ToList())
        {
            buildCloudGroupRepository.Delete(group);
        }
        // A cloud loaded without a settings row gets one, since SetCloud writes SettingsJson into
        // it.
        entity.Settings ??= new BuildCloudSettings();
        SetCloud(entity, request.Name, request.GroupName, request.GroupDistributionStrategy, request.HostAuthorizationToken,
            request.WorkersCapacity, request.Disabled, request.PlannedShutdownTimeFormatted, request.Settings);
        entity.Updated = DateTime.UtcNow;
        unitOfWork.Commit();

        // ForgetCloud drops the single-cloud entry and both account hashes before the provider
        // sees the new model.
        await ForgetCloud(entity);
        await GetCloudService(GetCloudById(entity.BuildCloudId)).OnCloudUpdated(originalConfig);
    }

    public async Task DeleteCloud(Account account, int buildCloudId)
    {
        var entity = GetCloudEntity(account, buildCloudId);
        // The configuration is captured before the soft delete and is the model passed to
        // OnCloudDeleted.
        var cloudConfig = GetCloudById(buildCloudId);

        // This is a soft delete: the row stays, so jobs that refer to the cloud still resolve it
        // through GetCloudById.
        entity.IsDeleted = true;
        entity.Updated = DateTime.UtcNow;
        unitOfWork.Commit();

        await ForgetCloud(entity);
        await GetCloudService(cloudConfig).OnCloudDeleted();
    }

    public Task UpdateCloudAvailability(int accountId, int buildCloudId, int availableWorkers, int expirationSeconds)
    {
        // BusyWorkers is left null, so the stored BusyWorkers is kept.
        return UpdateCloudAvailability(accountId, new[] { new BuildCloudAvailability { BuildCloudId = buildCloudId, AvailableWorkers = availableWorkers } }, expirationSeconds);
    }

    /// <summary>
    /// Records what a host agent reports for its clouds of the account; the report keeps a cloud
    /// online for expirationSeconds. Clouds of other accounts are left alone.
    /// </summary>
    public async Task UpdateCloudAvailability(int accountId, BuildCloudAvailability[] cloudsAvailability, int expirationSeconds)
    {
        var cameOnline = false;

        foreach (var availability in cloudsAvailability)
        {
            // The account filter skips ids that belong to other accounts, as well as deleted or
            // unknown clouds.
            var entity = buildCloudRepository.Get(c => c.BuildCloudId == availability.BuildCloudId && c.AccountId == accountId && !c.IsDeleted);
            if (entity == null)
            {
                continue;
            }

            var key = string.Format(CLOUD_AVAILABILITY_KEY, entity.BuildCloudId);
            // Existence is tested before AddAsync, so a missing key, whether expired or never set,
            // marks an Offline-to-online change.
            cameOnline |= !await cache.ExistsAsync(key);
            // Each report resets the expiry; with expirationSeconds 60, the cloud stays online for
            // 60 s unless another report arrives sooner.
            await cache.AddAsync(key, availability.AvailableWorkers, TimeSpan.FromSeconds(expirationSeconds));

            entity.LastSeenOnline = DateTime.UtcNow;
            // LastSeenOnline is set on every report, while BusyWorkers changes only when the
            // report carries a value.
            if (availability.BusyWorkers.HasValue)
            {
                entity.BusyWorkers = availability.BusyWorkers;
            }
        }

        // One commit covers all the reported clouds.
        unitOfWork.Commit();

        // The account lists are dropped only when some cloud came online; reports from clouds that
        // are already online leave them in place.
        if (cameOnline)
        {
            await InvalidateAccountCloudsCache(accountId);
        }
    }

    public string GetCloudHostGroupName(string authorizationToken)
    {
        // The group name comes from the token alone, so all clouds that share a token share one
        // host group.
        return "host-agent-" + authorizationToken;
    }

    public HostAgentClientInfo GetHostAgentClientInfo(string authorizationToken)
    {
        // An empty token is rejected before any query. One matching cloud is enough, as only its
        // AccountId is read.
        var cloud = string.IsNullOrEmpty(authorizationToken) ? null : buildCloudRepository.Get(c => c.HostAuthorizationToken == authorizationToken && !c.IsDeleted);
        if (cloud == null)
        {
            throw new BuildCloudInvalidTokenException("Host authorization token is invalid.");
        }

        return new HostAgentClientInfo
        {
            AccountId = cloud.AccountId,
            GroupName = GetCloudHostGroupName(authorizationToken)
        };
    }

    public string GetCloudHostGroupName(BuildCloudConfigurationModel cloudConfig)
    {
        return GetCloudHostGroupName(cloudConfig.HostAuthorizationToken);
    }

    public Task<long> GetCloudGroupRoundRobinCounter(int accountId, string cloudGroupName)
    {
        // Each call advances the counter and returns its new value, which GetListByGroupOrName
        // uses modulo the number of clouds.
        return cache.IncrementAsync(string.Format(CLOUD_GROUP_ROUND_ROBIN_KEY, accountId, cloudGroupName.ToLower()), 1);
    }

    public async Task IncrementCloudFailuresCounter(BuildCloud cloud)
    {
        // The cloud is reloaded by id; the passed object only supplies that id.
        var entity = buildCloudRepository.GetById(cloud.BuildCloudId);
        // With FailureAttempts 3, the third recorded failure puts the cloud in Failing in
        // GetStatus until the backoff after LastFailed has passed.
        entity.FailedStartsCount++;
        entity.LastFailed = DateTime.UtcNow;
        unitOfWork.Commit();

        await InvalidateAccountCloudsCache(entity.AccountId);
    }

    public async Task ResetCloudFailuresCounter(int buildCloudId)
    {
        var entity = buildCloudRepository.GetById(buildCloudId);
        // When the counters are already clear, the commit and cache drop are skipped, so a healthy
        // cloud's successful starts do not empty the cache each time.
        if (entity != null && (entity.FailedStartsCount != 0 || entity.LastFailed != null))
        {
            entity.FailedStartsCount = 0;
            entity.LastFailed = null;
            unitOfWork.Commit();

            await InvalidateAccountCloudsCache(entity.AccountId);
        }
    }

    public IBuildCloudService GetCloudService(BuildCloudConfigurationModel cloudModel)
    {
        // A null model, a null type or an unregistered type all raise
        // BuildCloudProviderNotFoundException.
        if (cloudModel?.CloudType == null || !scope.IsRegisteredWithKey<IBuildCloudService>(cloudModel.CloudType))
        {
            throw new BuildCloudProviderNotFoundException($"No build cloud provider for type '{cloudModel?.CloudType}'.");
        }

        var service = scope.ResolveKeyed<IBuildCloudService>(cloudModel.CloudType);
        // Init hands the provider its cloud model before any other call is made on the returned
        // service.
        service.Init(cloudModel);

        return service;
    }

    public Task<string> CheckJobAssignedToWorker(string workerId)
    {
        // Returns null when no cloud job has that worker id.
        return Task.FromResult(buildCloudJobRepository.Get(j => j.WorkerId == workerId)?.JobId);
    }

    /// <summary>
    /// Records that the worker began its job and tells the cloud, so a host agent stops waiting
    /// for the start.
    /// </summary>
    public async Task JobStarted(BuildCloudJob cloudJob)
    {
        cloudJob.Updated = DateTime.UtcNow;
        unitOfWork.Commit();

        // The configuration comes from the one-day cache. When the cloud no longer exists, the job
        // is still committed but the provider is not told.
        var cloudConfig = GetCloudConfiguration(cloudJob.BuildCloudId);
        if (cloudConfig != null)
        {
            await GetCloudService(cloudConfig).WorkerJobStarted(cloudJob);
        }
    }

    public string GetAccountCloudsMutex(int accountId)
    {
        return string.Format(ACCOUNT_CLOUDS_MUTEX, accountId);
    }

    /// <summary>
    /// The document at the system's ImageBuilderMetadataUrl, cached for an hour; null when no URL
    /// is set.
    /// </summary>
    public async Task<string> GetImageBuilderMetadata()
    {
        var url = systemSettings.GetBuildEnvironmentSettings().ImageBuilderMetadataUrl;
        if (string.IsNullOrEmpty(url))
        {
            return null;
        }

        // The cache key does not include the URL; the cached document is reused until its hour
        // runs out.
        var metadata = await cache.GetStringAsync(IMAGE_BUILDER_METADATA_KEY);
        if (metadata == null)
        {
            using (var client = new HttpClient())
            {
                // When the request fails, the exception propagates and nothing is cached, so the
                // next call fetches again.
                metadata = await client.GetStringAsync(url);
            }
            await cache.AddAsync(IMAGE_BUILDER_METADATA_KEY, metadata, TimeSpan.FromHours(1));
        }

        return metadata;
    }

    public BuildCloudDistributedLimits GetDistributedLimitsConcurrent(int accountId, int buildCloudId)
    {
        // This may be null or a deleted cloud; HasFreeSpace accounts for the null case.
        var cloud = GetCloudById(buildCloudId);

        // Slots are numbered from 1; the first one without a reservation is the free one.
        var reservedJobIds = new HashSet<string>();
        var slot = 1;
        // The scan stops at the first slot with no key. For example, with slots 1, 2 and 3
        // reserved and 4 free, FreeWorkerId is 4, and reservations past that gap are not read.
        for (; cache.Exists(string.Format(WORKER_KEY, accountId, slot)); slot++)
        {
            var reservation = cache.GetHashEntries<object>(string.Format(WORKER_KEY, accountId, slot)).ToDictionary(e => e.FieldName, e => e.Value?.ToString());
            // Only reservations for this cloud count, with the stored id compared as a string.
            if (reservation.TryGetValue("BuildCloudId", out var id) && id == buildCloudId.ToString() && reservation.TryGetValue("JobId", out var jobId))
            {
                reservedJobIds.Add(jobId);
            }
        }

        // A reserved job that is still queued has not been registered as a cloud job yet.
        var startingJobs = reservedJobIds.Count == 0 ? 0 : buildJobRepository.GetMany(j => reservedJobIds.Contains(j.JobId) && j.Job.Status == "queued").Count();

        // For example, capacity 5 with 2 cloud jobs and 1 queued reservation leaves 5 - 2 - 1 = 2
        // free, so there is space; a host-agent cloud is also capped by its reported availability.
        return new BuildCloudDistributedLimits
        {
            HasFreeSpace = cloud != null && cloud.Status == BuildCloudStatus.Active && GetFreeWorkers(cloud) - startingJobs > 0,
            FreeWorkerId = slot
        };
    }

    public IList<BuildCloudConfigurationModel> GetListByGroupOrName(int accountId, string cloudOrGroupName, string osName, int minFreeWorkers)
    {
        var clouds = GetCloudsByGroupName(accountId, cloudOrGroupName);
        // The strategy is read before filtering, from the head cloud or the lowest-id member, so
        // it still applies when that cloud is filtered out.
        var strategy = clouds.FirstOrDefault()?.GroupDistributionStrategy;

        // Disabled and Failing clouds are dropped by status; Offline is not excluded by this
        // status test.
        clouds = clouds.Where(c => c.Status != BuildCloudStatus.Disabled && c.Status != BuildCloudStatus.Failing
                                && CanRunOs(c, osName) && GetFreeWorkers(c) >= minFreeWorkers).ToList();
        if (clouds.Count == 0)
        {
            return clouds;
        }

        if (BuildCloudGroupDistributionStrategy.RoundRobin.Equals(strategy, StringComparison.OrdinalIgnoreCase))
        {
            // For example, counter 7 over clouds A, B and C gives start 1 and the order B, C, A.
            // The counter call is awaited synchronously.
            var start = (int)(GetCloudGroupRoundRobinCounter(accountId, cloudOrGroupName).GetAwaiter().GetResult() % clouds.Count);
            return clouds.Skip(start).Concat(clouds.Take(start)).ToList();
        }

        if (BuildCloudGroupDistributionStrategy.Random.Equals(strategy, StringComparison.OrdinalIgnoreCase))
        {
            // Each cloud gets a random sort key, which shuffles the list.
            return clouds.OrderBy(c => Random.Shared.Next()).ToList();
        }

        // With no strategy or an unknown one, the least-loaded cloud comes first; OrderBy is
        // stable, so clouds of equal load keep the name-then-id order.
        return clouds.OrderBy(c => c.Load).ToList();
    }

    public bool ValidateWorkerId(int accountId)
    {
        // True when the account has any enabled, non-deleted cloud.
        return buildCloudRepository.GetMany(c => c.AccountId == accountId && !c.IsDeleted && !c.Disabled).Any();
    }

    // Private methods ================================

    IList<BuildCloudConfigurationModel> GetClouds(Expression<Func<BuildCloud, bool>> where)
    {
        // Groups and Settings are loaded with the clouds because ToModel reads both.
        var clouds = buildCloudRepository.GetMany(where).Include(c => c.Groups).Include(c => c.Settings).ToList();
        var ids = clouds.Select(c => c.BuildCloudId).ToList();
        // Job counts for all the clouds come from one grouped query; a cloud with no jobs has no
        // entry and gets 0 below.
        var jobCounts = buildCloudJobRepository.GetMany(j => ids.Contains(j.BuildCloudId))
                                               .GroupBy(j => j.BuildCloudId)
                                               .Select(g => new { BuildCloudId = g.Key, Count = g.Count() })
                                               .ToDictionary(g => g.BuildCloudId, g => g.Count);

        return clouds.Select(c => ToModel(c, jobCounts.TryGetValue(c.BuildCloudId, out var count) ? count : 0)).ToList();
    }

    BuildCloudConfigurationModel ToModel(BuildCloud entity, int buildJobsCount)
    {
        var groups = entity.Groups.Select(g => g.Name).ToArray();
        // A cloud with no settings row gets null Settings in the model. Otherwise the stored JSON
        // is decrypted and then deserialized, and PlannedShutdownTime is formatted with the
        // invariant "u" pattern, which SetCloud parses back as UTC.
        var settingsJson = entity.Settings?.SettingsJson;

        var model = new BuildCloudConfigurationModel
        {
            BuildCloudId = entity.BuildCloudId,
            AccountId = entity.AccountId,
            Name = entity.Name,
            Groups = groups,
            GroupName = string.Join(", ", groups),
            GroupDistributionStrategy = entity.GroupDistributionStrategy,
            HostAuthorizationToken = entity.HostAuthorizationToken,
            WorkersCapacity = entity.WorkersCapacity,
            CloudType = entity.CloudType,
            Disabled = entity.Disabled,
            Settings = settingsJson == null ? null : JsonUtility.Deserialize<BuildCloudConfigurationSettings>(encryptionService.Decrypt(settingsJson)),
            BusyWorkers = entity.BusyWorkers,
            BuildJobsCount = buildJobsCount,
            LastFailed = entity.LastFailed,
            LastSeenOnline = entity.LastSeenOnline,
            ProvisionFallbackCloudName = entity.ProvisionFallbackCloudName,
            JobStartTimeoutSeconds = entity.JobStartTimeoutSeconds,
            JobStartAttempts = entity.JobStartAttempts,
            JobStartFailureFallbackCloudName = entity.JobStartFailureFallbackCloudName,
            FailureAttempts = entity.FailureAttempts,
            FailureBackoffTimeSeconds = entity.FailureBackoffTimeSeconds,
            PlannedShutdownTime = entity.PlannedShutdownTime,
            PlannedShutdownTimeFormatted = entity.PlannedShutdownTime?.ToString("u", CultureInfo.InvariantCulture),
            ArtifactStorageName = entity.ArtifactStorageName,
            BuildCacheName = entity.BuildCacheName,
            Created = entity.Created,
            Updated = entity.Updated
        };

        // Load is computed after the initializer because it reads WorkersCapacity and
        // BuildJobsCount from the model.
        model.Load = GetLoad(model);
        // Status is worked out from the entity because it needs FailedStartsCount, which is not
        // copied into the model.
        model.Status = GetStatus(entity);

        return model;
    }

    string GetStatus(BuildCloud entity)
    {
        // The checks run in a fixed order: Disabled takes precedence over Offline, and Offline
        // over Failing.
        if (entity.Disabled)
        {
            return BuildCloudStatus.Disabled;
        }

        // Only host-agent types can be Offline; clouds the server runs itself skip this check.
        if (HostAgentCloudTypes.Contains(entity.CloudType) && !cache.Exists(string.Format(CLOUD_AVAILABILITY_KEY, entity.BuildCloudId)))
        {
            return BuildCloudStatus.Offline;
        }

        // A cloud that failed to start FailureAttempts jobs rests for FailureBackoffTimeSeconds
        // after its last failure.
        if (entity.FailureAttempts.HasValue && entity.FailedStartsCount >= entity.FailureAttempts && entity.LastFailed.HasValue
            && entity.LastFailed.Value.AddSeconds(entity.FailureBackoffTimeSeconds ?? 0) > DateTimeOffset.UtcNow)
        {
            return BuildCloudStatus.Failing;
        }

        return BuildCloudStatus.Active;
    }

    // Percent of the capacity in use; a cloud without capacity is full.
    static int GetLoad(BuildCloudConfigurationModel cloud)
    {
        // Integer division truncates, and jobs over capacity give more than 100; for example, 3 of
        // 4 gives 75 and 5 of 4 gives 125.
        return cloud.WorkersCapacity > 0 ? cloud.BuildJobsCount * 100 / cloud.WorkersCapacity : 100;
    }

    /// <summary>
    /// Capacity less the running jobs; a host-agent cloud also has no more than its host last
    /// reported free.
    /// </summary>
    int GetFreeWorkers(BuildCloudConfigurationModel cloud)
    {
        // The result can be negative when jobs exceed capacity.
        var free = cloud.WorkersCapacity - cloud.BuildJobsCount;
        if (HostAgentCloudTypes.Contains(cloud.CloudType))
        {
            // For example, capacity 10 with 4 jobs gives 6, and a host that reported 2 available
            // brings it down to 2.
            free = Math.Min(free, cache.GetObject<int>(string.Format(CLOUD_AVAILABILITY_KEY, cloud.BuildCloudId)));
        }

        return free;
    }

    /// <summary>
    /// The server's own clouds run images of the server's OS; other clouds are checked for the
    /// image when a worker is provisioned.
    /// </summary>
    static bool CanRunOs(BuildCloudConfigurationModel cloud, string osName)
    {
        // A null osName matches any cloud, and only LocalProcess and LocalDocker are compared with
        // the server's OS.
        if (osName == null || (cloud.CloudType != BuildCloudType.LocalProcess && cloud.CloudType != BuildCloudType.LocalDocker))
        {
            return true;
        }

        var serverOs = RuntimeInfo.IsWindows ? "Windows" : RuntimeInfo.IsMac ? "MacOS" : "Linux";
        return serverOs.Equals(osName, StringComparison.OrdinalIgnoreCase);
    }

    void SetCloud(BuildCloud entity, string name, string groupName, string groupDistributionStrategy, string hostAuthorizationToken,
        int workersCapacity, bool disabled, string plannedShutdownTimeFormatted, BuildCloudConfigurationSettings settings)
    {
        DateTimeOffset plannedShutdownTime = default;
        // Parsing uses the invariant culture, and AssumeUniversal reads a string without an offset
        // as UTC; an empty string skips parsing and later yields null.
        if (!string.IsNullOrEmpty(plannedShutdownTimeFormatted) && !DateTimeOffset.TryParse(plannedShutdownTimeFormatted, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out plannedShutdownTime))
        {
            throw new ArgumentException($"Planned shutdown time '{plannedShutdownTimeFormatted}' is not a date.");
        }

        entity.Name = name;
        entity.GroupDistributionStrategy = groupDistributionStrategy;
        entity.HostAuthorizationToken = hostAuthorizationToken;
        entity.WorkersCapacity = workersCapacity;
        entity.Disabled = disabled;
        entity.PlannedShutdownTime = string.IsNullOrEmpty(plannedShutdownTimeFormatted) ? null : plannedShutdownTime;
        // The fallback, failure and storage settings are copied into columns so that GetStatus and
        // ToModel can use them without decrypting; the full settings are also stored encrypted
        // below.
        entity.ProvisionFallbackCloudName = settings?.AvailabilityStrategy?.AlternateCloudOrGroupName;
        entity.JobStartTimeoutSeconds = settings?.FailureStrategy?.JobStartTimeoutSeconds;
        entity.JobStartAttempts = settings?.FailureStrategy?.ProvisioningAttempts;
        entity.FailureAttempts = settings?.FailureStrategy?.FailureAttempts;
        entity.FailureBackoffTimeSeconds = settings?.FailureStrategy?.FailureBackoffTimeSeconds;
        entity.JobStartFailureFallbackCloudName = settings?.FailureStrategy?.AlternateCloudOrGroupName;
        entity.ArtifactStorageName = settings?.ArtifactStorageName;
        entity.BuildCacheName = settings?.BuildCacheName;
        // This requires entity.Settings to be non-null, which AddCloud and UpdateCloud both ensure
        // before calling.
        entity.Settings.SettingsJson = encryptionService.Encrypt(JsonUtility.Serialize(settings, false));

        // Group names that repeat regardless of case yield a single group.
        foreach (var group in (groupName ?? "").SplitList().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            entity.Groups.Add(new BuildCloudGroup { Name = group });
        }
    }

    BuildCloud GetCloudEntity(Account account, int buildCloudId)
    {
        // Groups and Settings are included because UpdateCloud deletes the groups and SetCloud
        // writes the settings row.
        var cloud = buildCloudRepository.GetMany(c => c.AccountId == account.AccountId && c.BuildCloudId == buildCloudId && !c.IsDeleted)
                                        .Include(c => c.Groups).Include(c => c.Settings).FirstOrDefault();
        if (cloud == null)
        {
            throw new ResourceNotFoundException("Build cloud not found or access denied.");
        }
        return cloud;
    }

    Task ForgetCloud(BuildCloud entity)
    {
        // The single-cloud entry is removed synchronously and the account hashes are dropped
        // asynchronously.
        cache.Remove(string.Format(BUILD_CLOUD_KEY, entity.BuildCloudId));
        return InvalidateAccountCloudsCache(entity.AccountId);
    }

    static void CheckAccountPlan(Account account)
    {
        if (!account.AllowCustomBuildEnvironment)
        {
            throw new AccountPlanException("The account's plan does not allow dedicated build clouds.");
        }
    }

    static string ToBase64(string text)
    {
        // Null stays null, so a script that was left out comes back as null; otherwise the text is
        // UTF-8 encoded before the Base64 conversion.
        return text == null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    }
}
