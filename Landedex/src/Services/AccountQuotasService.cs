/*
 * Works out each account's quota limits by laying its JSON overrides over the global quota
 * settings. It serves single quota values for a build job through a cache entry that expires after
 * 15 minutes. Per-account artifact storage usage is a counter in one cache hash, with one field
 * per account id.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Utilities;

namespace Landedex.Services;

public class AccountQuotasService : IAccountQuotasService
{
	private ISystemSettingsService systemSettings;
	private ICacheService cache;
	private IBuildJobRepository buildJobRepository;

	private readonly TimeSpan ACCOUNT_JOB_QUOTA_VALUE_TIMEOUT = TimeSpan.FromMinutes(15);
	/// <summary>
	/// Job id and quota name together make the key, so each pair is cached on its own; job "a1"
	/// with "BuildJobTestsCount" gives "job-account-quota-a1-BuildJobTestsCount".
	/// </summary>
	private readonly string JOB_ACCOUNT_QUOTA_CACHE_KEY = "job-account-quota-{0}-{1}";
	private readonly string ARTIFACT_STORAGE_SIZES_CACHE_KEY = "account-artifact-storage-sizes";

	public AccountQuotasService(ISystemSettingsService systemSettings, ICacheService cache, IBuildJobRepository buildJobRepository)
	{
		this.systemSettings = systemSettings;
		this.cache = cache;
		this.buildJobRepository = buildJobRepository;
	}

	public AccountQuotasSystemSettings GetAccountQuotas(Account account)
	{
		var globalQuotasSettings = systemSettings.GetAccountQuotasSettings();
		if (account != null && !String.IsNullOrEmpty(account.AccountQuotas))
		{
			// Overrides are a JSON object of property name to integer; keys matching no public
			// property are skipped in the loop below, and GetProperty matches names
			// case-sensitively here.
			var quotaSettingsDict = JsonUtility.Deserialize<Dictionary<String, Int32>>(account.AccountQuotas);
			// Round-tripping through JSON yields a separate instance, so the overrides are written
			// there rather than onto the global settings object.
			var result = JsonUtility.Deserialize<AccountQuotasSystemSettings>(JsonUtility.Serialize(globalQuotasSettings, false));
			var quotaSettingsType = typeof(AccountQuotasSystemSettings);
			foreach (var key in quotaSettingsDict.Keys)
			{
				var property = quotaSettingsType.GetProperty(key);
				if (property != null)
				{
					property.SetValue(result, quotaSettingsDict[key]);
				}
			}
			return result;
		}
		return globalQuotasSettings;
	}

	public async Task<Int32> GetJobAccountQuota(String jobId, String quotaName)
	{
		var cacheKey = String.Format(JOB_ACCOUNT_QUOTA_CACHE_KEY, jobId, quotaName);
		var cachedValue = await cache.GetStringAsync(cacheKey);
		if (cachedValue != null)
		{
			// Cached strings come from this method, including -1 for unknown quota names.
			return Int32.Parse(cachedValue);
		}
		var job = buildJobRepository.Get(j => j.JobId == jobId);
		if (job == null)
		{
			// A missing job returns -1 without caching, so a later call looks it up again.
			return -1;
		}
		var accountQuotasSettings = GetAccountQuotas(job.Build.Project.Account);
		Int32? result = null;
		// Names match case-insensitively; an unknown name leaves result null, which becomes -1 and
		// is cached like a real limit.
		if (quotaName.Equals(nameof(accountQuotasSettings.BuildJobMessagesCount), StringComparison.OrdinalIgnoreCase)) { result = accountQuotasSettings.BuildJobMessagesCount; }
		else if (quotaName.Equals(nameof(accountQuotasSettings.BuildJobCompilationMessagesCount), StringComparison.OrdinalIgnoreCase)) { result = accountQuotasSettings.BuildJobCompilationMessagesCount; }
		else if (quotaName.Equals(nameof(accountQuotasSettings.BuildJobTestsCount), StringComparison.OrdinalIgnoreCase)) { result = accountQuotasSettings.BuildJobTestsCount; }
		else if (quotaName.Equals(nameof(accountQuotasSettings.BuildJobArtifactsCount), StringComparison.OrdinalIgnoreCase)) { result = accountQuotasSettings.BuildJobArtifactsCount; }
		else if (quotaName.Equals(nameof(accountQuotasSettings.BuildJobArtifactSizeMb), StringComparison.OrdinalIgnoreCase)) { result = accountQuotasSettings.BuildJobArtifactSizeMb; }
		else if (quotaName.Equals("ArtifactStorageSize", StringComparison.OrdinalIgnoreCase)) { result = job.Build.Project.Account.ArtifactStorageSize; }
		var value = result.HasValue ? result.Value : -1;
		await cache.AddAsync(cacheKey, value.ToString(), ACCOUNT_JOB_QUOTA_VALUE_TIMEOUT);
		return value;
	}

	public Task<Int64> GetArtifactStorageSize(Int32 accountId)
	{
		return cache.HashGetCounterLongAsync(ARTIFACT_STORAGE_SIZES_CACHE_KEY, accountId.ToString());
	}

	public Task<Int64> UpdateArtifactStorageSize(Int32 accountId, Int64 size)
	{
		// A negative size lowers the account's stored counter.
		return cache.HashIncrementLongAsync(ARTIFACT_STORAGE_SIZES_CACHE_KEY, accountId.ToString(), size);
	}
}
