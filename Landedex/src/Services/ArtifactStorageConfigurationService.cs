/*
 * Manages each account's artifact storage configurations and turns a configuration into a working
 * storage service. Settings are stored as encrypted JSON. Add, update and delete check that names
 * are unique within an account, commit through the unit of work, and then adjust three cache
 * entries: a per-account hash of models with one field per storage id, a per-id model entry, and a
 * by-name lookup entry. Lookups read the cache first, fall back to the repository, and refill the
 * cache. Storage services are resolved from the Autofac scope by storage type and initialised with
 * the configuration. Account 1 serves as the system account for fallback lookups and for the
 * system storage.
 */
using Landedex.Entities;
using Landedex.Models;
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using System.Diagnostics;

namespace Landedex.Services
{
	public class ArtifactStorageConfigurationService : IArtifactStorageConfigurationService
	{
		/// <summary>
		/// Hash key holding the account's non-deleted storage models, one hash field per
		/// ArtifactStorageId.
		/// </summary>
		const string ACCOUNT_STORAGES_KEY = "account_storages_{0}"; //0 - accountId
		const string ARTIFACT_STORAGE_KEY = "artifact_storage_{0}"; //0 - artifactStorageId
		/// <summary>
		/// By-name entries hold only the id and name, and are keyed by the name, so they must be
		/// dropped before any rename or delete.
		/// </summary>
		const string ACCOUNT_ARTIFACT_STORAGE_BY_NAME_KEY = "account_artifact_storage_{0}_{1}"; //0 - accountId; 1 - name

		/// <summary>
		/// 24 * 60 minutes, so per-id entries live for one day.
		/// </summary>
		private readonly TimeSpan ARTIFACT_STORAGE_KEY_TIMEOUT = TimeSpan.FromMinutes(24 * 60);

		private IAccountQuotasService accountQuotasService;
		private Repositories.IArtifactStorageRepository artifactStorageRepository;
		private Repositories.IArtifactStorageSettingsRepository artifactStorageSettingsRepository;
		private Repositories.IUnitOfWork unitOfWork;
		private IEncryptionService encryptionService;
		private ILifetimeScope scope;
		private ISystemSettingsService systemSettings;
		private ICacheService cache;

		public ArtifactStorageConfigurationService(IAccountQuotasService accountQuotasService,
			Repositories.IArtifactStorageRepository artifactStorageRepository,
			Repositories.IArtifactStorageSettingsRepository artifactStorageSettingsRepository,
			Repositories.IUnitOfWork unitOfWork,
			IEncryptionService encryptionService,
			ILifetimeScope scope,
			ISystemSettingsService systemSettings,
			ICacheService cache)
		{
			this.accountQuotasService = accountQuotasService;
			this.artifactStorageRepository = artifactStorageRepository;
			this.artifactStorageSettingsRepository = artifactStorageSettingsRepository;
			this.unitOfWork = unitOfWork;
			this.encryptionService = encryptionService;
			this.scope = scope;
			this.systemSettings = systemSettings;
			this.cache = cache;
		}

		public IList<ArtifactStorageConfigurationModel> GetStorages(Account account)
		{
			// The first ToList ends the query, so filtering and ordering by name run in the
			// repository and ToListModel runs in memory; list models carry no settings, so nothing
			// is decrypted.
			var storages = artifactStorageRepository
				.GetMany(entity =>
					entity.AccountId == account.AccountId &&
					entity.IsDeleted == false)
				.OrderBy(entity => entity.Name)
				.ToList()
				.Select(entity => ToListModel(entity))
				.ToList();

			return storages;
		}

		public ArtifactStorageConfigurationModel GetStorage(Account account, int artifactStorageId)
		{
			// A missing id, another account's id and a soft-deleted row all lead to the same
			// not-found exception.
			var entity = artifactStorageRepository.Get(entity =>
				entity.AccountId == account.AccountId && 
				entity.ArtifactStorageId == artifactStorageId &&
				entity.IsDeleted == false);

			if (entity == null)
			{
				throw new ResourceNotFoundException("Artifact storage configuration not found or access denied.");
			}

			var model = ToModel(entity);
			return model;
		}

		private ArtifactStorageConfigurationModel ToListModel(ArtifactStorage entity)
		{
			return new ArtifactStorageConfigurationModel
			{
				ArtifactStorageId = entity.ArtifactStorageId,
				Name = entity.Name,
				StorageType = entity.StorageType
			};
		}

		private ArtifactStorageConfigurationModel ToModel(ArtifactStorage entity)
		{
			var model = ToListModel(entity);
			model.AccountId = entity.AccountId;
			// Decrypts the stored text and parses it into an untyped object; this needs the
			// Settings navigation, which GetCachedStorageConfigurations loads explicitly with
			// Include.
			model.Settings = JsonUtility.Deserialize<object>(encryptionService.Decrypt(entity.Settings.SettingsJson));
			model.Created = entity.Created;
			model.Updated = entity.Updated;

			return model;
		}

		public void AddStorage(Account account, AddArtifactStorageConfigurationRequest request)
		{
			if (request.Name == null)
			{
				throw new ArgumentNullException("name");
			}

			// Soft-deleted rows are not excluded here, which is why DeleteStorage renames rows so
			// their names can be reused.
			var artifactStorage = artifactStorageRepository.Get(e => e.Name == request.Name && e.AccountId == account.AccountId);
			if (artifactStorage != null)
			{
				throw new ArgumentException("Artifact storage with specified name already exists.");
			}

			var newArtifactStorage = new ArtifactStorage
			{
				Account = account,
				Name = request.Name,
				StorageType = request.StorageType,
				Settings = new ArtifactStorageSettings
				{
					SettingsJson = encryptionService.Encrypt(JsonUtility.Serialize(request.Settings, false))
				},
				Created = DateTime.UtcNow
			};

			artifactStorageRepository.Add(newArtifactStorage);
			// The commit runs before the cache model is built so that the model carries the id
			// assigned on save.
			Save();

			AddOrUpdateToStoragesCache(account, ToModel(newArtifactStorage));
		}

		public void UpdateStorage(Account account, UpdateArtifactStorageConfigurationRequest request)
		{
			if (request.Name == null)
			{
				throw new ArgumentNullException("name");
			}

			// The storage being edited is excluded, so saving it under its current name passes
			// this check.
			var artifactStorageWithSameName = artifactStorageRepository.Get(e => e.Name == request.Name && 
				e.AccountId == account.AccountId && 
				e.ArtifactStorageId != request.ArtifactStorageId);
			if (artifactStorageWithSameName != null)
			{
				throw new ArgumentException("Artifact storage with specified name already exists.");
			}

			var artifactStorage = artifactStorageRepository.Get(entity =>
				entity.AccountId == account.AccountId &&
				entity.ArtifactStorageId == request.ArtifactStorageId);

			if (artifactStorage == null)
			{
				throw new ResourceNotFoundException("Artifact storage configuration not found or access denied.");
			}

			// The old-name key must be removed before the rename, because it cannot be rebuilt
			// afterwards; StorageType is never changed by an update.
			cache.Remove(string.Format(ACCOUNT_ARTIFACT_STORAGE_BY_NAME_KEY, account.AccountId, artifactStorage.Name));

			artifactStorage.Name = request.Name;

			artifactStorage.Settings.SettingsJson = encryptionService.Encrypt(JsonUtility.Serialize(request.Settings, false));

			artifactStorage.Updated = DateTime.UtcNow;

			Save();

			AddOrUpdateToStoragesCache(account, ToModel(artifactStorage));
		}

		public void DeleteStorage(Account account, int artifactStorageId)
		{
			var artifactStorage = artifactStorageRepository.Get(entity =>
				entity.AccountId == account.AccountId && entity.ArtifactStorageId == artifactStorageId);

			if (artifactStorage == null)
			{
				throw new ResourceNotFoundException("Artifact storage configuration not found or access denied.");
			}

			cache.Remove(string.Format(ACCOUNT_ARTIFACT_STORAGE_BY_NAME_KEY, account.AccountId, artifactStorage.Name));

			// Appends an underscore and 32 hex digits, so "s3" becomes "s3_" followed by the GUID,
			// and "s3" is then free for a new storage.
			artifactStorage.Name += "_" + Guid.NewGuid().ToString("N");
			artifactStorage.IsDeleted = true;
			artifactStorage.Updated = DateTime.UtcNow;

			Save();

			// Drops the hash field and the per-id entry, so later cached lookups no longer return
			// the deleted storage.
			RemoveFromStoragesCache(account, artifactStorageId);
		}

		/// <summary>
		/// A missing or empty hash triggers a full reload with Settings included; an empty result
		/// is not cached, so an account with no storages goes to the repository on every call.
		/// </summary>
		IList<ArtifactStorageConfigurationModel> GetCachedStorageConfigurations(int accountId)
		{
			var cacheKey = string.Format(ACCOUNT_STORAGES_KEY, accountId);
			var settings = cache.GetHashValues<ArtifactStorageConfigurationModel>(cacheKey);
			if (settings == null || settings.Count == 0)
			{
				settings = artifactStorageRepository.GetMany(s => s.AccountId == accountId && !s.IsDeleted)
					.Include(c => c.Settings)
					.ToList()
					.Select(e => ToModel(e))
					.ToList();

				if (settings.Count > 0)
				{
					cache.HashAdd(cacheKey, settings.Select(cs =>
						new CacheHashEntry { FieldName = cs.ArtifactStorageId.ToString(), Value = cs }));
				}
			}

			return settings;
		}

		void AddOrUpdateToStoragesCache(Account account, ArtifactStorageConfigurationModel storageModel)
		{
			var storagesKey = string.Format(ACCOUNT_STORAGES_KEY, account.AccountId);
			// Writes the field only when the hash already has entries; a single field in an empty
			// hash would look like a complete set and hide the account's other storages from
			// GetCachedStorageConfigurations.
			if (cache.GetHashValues<ArtifactStorageConfigurationModel>(storagesKey)?.Count > 0)
			{
				cache.HashAdd(storagesKey, storageModel.ArtifactStorageId.ToString(), storageModel);
			}
			// Forces GetStorageConfiguration to reload the full model on its next call.
			cache.Remove(string.Format(ARTIFACT_STORAGE_KEY, storageModel.ArtifactStorageId));
		}

		void RemoveFromStoragesCache(Account account, int artifactStorageId)
		{
			cache.HashRemove(string.Format(ACCOUNT_STORAGES_KEY, account.AccountId), artifactStorageId.ToString());
			cache.Remove(string.Format(ARTIFACT_STORAGE_KEY, artifactStorageId));
		}

		public async Task<ArtifactStorageConfigurationModel> FindStorageByName(Account account, string storageName)
		{
			ArtifactStorageConfigurationModel artifactStorage = null;

			// The account's own storages are searched only when custom build environments are
			// allowed; non-admin accounts then fall back to account 1, while admin accounts never
			// do.
			if (account.AllowCustomBuildEnvironment)
			{
				artifactStorage = await FindStorageByName(account.AccountId, storageName);
			}

			if (artifactStorage == null && !account.IsAdmin)
			{
				// fall back to system account (1)
				artifactStorage = await FindStorageByName(1, storageName);
			}

			return artifactStorage;
		}

		/// <summary>
		/// Caches hits for 60 minutes; misses are not cached. The cached model holds only the id
		/// and name, with no settings or storage type.
		/// </summary>
		async Task<ArtifactStorageConfigurationModel> FindStorageByName(int accountId, string storageName)
		{
			var cacheKey = string.Format(ACCOUNT_ARTIFACT_STORAGE_BY_NAME_KEY, accountId, storageName);
			var storage = await cache.GetObjectAsync<ArtifactStorageConfigurationModel>(cacheKey);
			if (storage == null)
			{
				var artifactStorage = artifactStorageRepository.Get(c => c.AccountId == accountId && c.Name == storageName && !c.IsDeleted);
				if (artifactStorage != null)
				{
					storage = new ArtifactStorageConfigurationModel { ArtifactStorageId = artifactStorage.ArtifactStorageId, Name = artifactStorage.Name };

					await cache.AddAsync(cacheKey, storage, TimeSpan.FromMinutes(60));
				}
			}

			return storage;
		}

		/// <summary>
		/// Looks up by id alone, with no account or deleted filter, and caches the full decrypted
		/// model for ARTIFACT_STORAGE_KEY_TIMEOUT.
		/// </summary>
		ArtifactStorageConfigurationModel GetStorageConfiguration(int artifactStorageId)
		{
			var cacheKey = string.Format(ARTIFACT_STORAGE_KEY, artifactStorageId);
			var storage = cache.GetObject<ArtifactStorageConfigurationModel>(cacheKey);
			if (storage == null)
			{
				var artifactStorage = artifactStorageRepository.Get(entity => entity.ArtifactStorageId == artifactStorageId);

				if (artifactStorage == null)
				{
					throw new Exception("Artifact storage not found or access denied.");
				}

				storage = ToModel(artifactStorage);
			
				cache.Add(cacheKey, storage, ARTIFACT_STORAGE_KEY_TIMEOUT);
			}

			return storage;
		}

		public ArtifactStorageConfigurationModel GetSystemStorageConfiguration()
		{
			var systemStorageName = systemSettings.GetBuildEnvironmentSettings().ArtifactStorage;

			if (!String.IsNullOrEmpty(systemStorageName))
			{
				// Matches the configured name case-insensitively against account 1's cached
				// storages, so "Main" finds a storage named "main".
				var artifactStorage = GetCachedStorageConfigurations(1).FirstOrDefault(c => systemStorageName.Equals(c.Name, StringComparison.OrdinalIgnoreCase));
				
				if (artifactStorage == null)
				{
					throw new Exception($"System artifact storage with name '{systemStorageName}' cannot be found. Contact LandeDex System Administrator.");
				}

				return artifactStorage;
			}

			throw new Exception($"System artifact storage is not configured by System Administrator (Settings -> Build Environment).");
		}

		public IArtifactStorageService GetSystemStorageService()
		{
			var artifactStorageConfig = GetSystemStorageConfiguration();

			return GetStorageService(artifactStorageConfig);
		}

		public IArtifactStorageService GetStorageService(int? artifactStorageId)
		{
			try
			{
				// A null id throws inside the try, so it is also traced; the bare throw keeps the
				// original stack.
				if (artifactStorageId.HasValue)
				{
					var artifactStorageConfig = GetStorageConfiguration(artifactStorageId.Value);

					return GetStorageService(artifactStorageConfig);
				}

				throw new Exception($"artifactStorageId is not specified");
			}
			catch (Exception err)
			{
				Trace.TraceError("Error getting storage service provider: {0}", err.ToString());
				throw;
			}
		}

		IArtifactStorageService GetStorageService(ArtifactStorageConfigurationModel artifactStorageConfig)
		{
			// The storage type selects the keyed IArtifactStorageService registration; Init must
			// run before the service is handed out.
			var artifactStorageService = scope.ResolveKeyed<IArtifactStorageService>(artifactStorageConfig.StorageType);

			artifactStorageService.Init(artifactStorageConfig);

			return artifactStorageService;
		}

		void Save()
		{
			unitOfWork.Commit();
		}
	}
}
