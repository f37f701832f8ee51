/*
 * Moves a build job onto a cloud chosen from a named cloud group, or picks a cloud id for an
 * account's group, and records fallback cloud names when no cloud fits. Both methods resolve their
 * services from a child lifetime scope of the service's scope, keep only clouds that are Active,
 * not shutting down within the account job timeout and under the load limit, then apply the head
 * cloud's distribution strategy. When no cloud fits, they append the head cloud's fallback names
 * to the caller's cloudNames list and return an error once that list exceeds ten entries.
 */
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Autofac;
using JWT;
using NCrontab;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stubble.Core.Builders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Landedex.Utilities;
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;

namespace Landedex.Services
{
    public partial class BuildService : IBuildService
    {
        /// <summary>
        /// Returns a null job when the group is empty or has no usable cloud. Otherwise it builds a
        /// replacement job for the chosen cloud, deletes the current one and commits both in a
        /// single unit of work, unless the named build cache lookup fails first.
        /// </summary>
        private async Task<(BuildCloudJob CloudJob, string Error)> RescheduleBuildJob(BuildCloudJob currentCloudJob, string cloudName, int cloudAccountId, int accountJobTimeout, List<string> cloudNames)
        {
            string error = null;

            // Repositories and the unit of work come from this child scope so the delete, add and
            // commit share one context that is disposed on return.
            using (var childScope = scope.BeginLifetimeScope())
            {
                IBuildCloudConfigurationService cloudRepository = childScope.Resolve<IBuildCloudConfigurationService>();
                var scopedBuildJobRepository = childScope.Resolve<IBuildJobRepository>();
                var scopedBuildCloudJobRepository = childScope.Resolve<IBuildCloudJobRepository>();
                var scopedUnitOfWork = childScope.Resolve<IUnitOfWork>();

                eventLog.Info(EventLogSource.Scheduler, currentCloudJob.JobId, $"Fetching clouds with name/group '{cloudName}' for account {cloudAccountId}");
                var clouds = cloudRepository.GetCloudsByGroupName(cloudAccountId, cloudName);
                if (clouds.Count == 0)
                {
                    eventLog.Warning(EventLogSource.Scheduler, currentCloudJob.JobId, "No clouds with '" + cloudName + "' name/group found.");
                    return (null, error);
                }

                // The first cloud of the unfiltered group supplies the strategy and fallback
                // names, even if it is later filtered out.
                var headCloud = clouds.FirstOrDefault();

                clouds = clouds
                    .Where(c =>
                    {
                        if (c.Status.Equals("Active", StringComparison.OrdinalIgnoreCase))
                        {
                            if (!c.PlannedShutdownTime.HasValue
                                || (c.PlannedShutdownTime.HasValue && (c.PlannedShutdownTime.Value - DateTime.UtcNow).TotalMinutes > accountJobTimeout))
                            {
                                // A cloud with no planned shutdown passes the time check; one
                                // shutting down in 30 minutes fails it when the timeout is 60.
                                return c.Load < MAX_PROJECT_HISTORY_RECORDS;
                            }
                        }
                        return false;
                    })
                    .ToList();

                if (clouds.Count == 0)
                {
                    eventLog.Warning(EventLogSource.Scheduler, currentCloudJob.JobId, "No active/free clouds found in group '" + cloudName + "' to re-schedule the job");
                    if (headCloud.ProvisionFallbackCloudName != null)
                    {
                        eventLog.Info(EventLogSource.Scheduler, currentCloudJob.JobId, "Fallback cloud(s) configured: " + headCloud.ProvisionFallbackCloudName);
                        // cloudNames belongs to the caller and is mutated here, so repeated
                        // fallbacks keep growing it until the size check below trips.
                        cloudNames.AddRange(headCloud.ProvisionFallbackCloudName.SplitList());
                    }
                    if (cloudNames.Count > 10)
                    {
                        eventLog.Error(EventLogSource.Scheduler, currentCloudJob.JobId, "Fallback clouds stack is too big", string.Join("\n", cloudNames));
                        error = "Fallback clouds stack is too big.";
                    }
                    return (null, error);
                }

                BuildCloudConfigurationModel cloud = null;
                if ("roundrobin".Equals(headCloud.GroupDistributionStrategy, StringComparison.OrdinalIgnoreCase))
                {
                    // The group counter is reduced modulo the number of usable clouds: a counter
                    // of 7 with 3 clouds gives index 1, the second-lowest load.
                    var roundRobinId = (int)(await cloudRepository.GetCloudGroupRoundRobinCounter(cloudAccountId, cloudName) % clouds.Count);
                    if (roundRobinId > (clouds.Count - 1))
                    {
                        roundRobinId = 0;
                    }
                    cloud = clouds.OrderBy(c => c.Load).ElementAt(roundRobinId);
                }
                else if ("random".Equals(headCloud.GroupDistributionStrategy, StringComparison.OrdinalIgnoreCase))
                {
                    // Next excludes its upper bound, so the index always falls within the list;
                    // sorting by name gives the index a fixed meaning.
                    var rnd = new Random().Next(0, clouds.Count);
                    cloud = clouds.OrderBy(c => c.Name).ElementAt(rnd);
                }
                else
                {
                    // "evenly", no strategy or any other: the first cloud with the lowest load
                    cloud = clouds.OrderBy(c => c.Load).First();
                }

                eventLog.Info(EventLogSource.Scheduler, currentCloudJob.JobId, $"Job re-scheduled to cloud {cloud.BuildCloudId}");

                // A new row with a fresh worker id replaces the current job; the start-failure
                // count is carried over rather than reset.
                var cloudJob = new BuildCloudJob()
                {
                    WorkerId = Guid.NewGuid().ToString("N"),
                    AccountId = currentCloudJob.AccountId,
                    ProjectId = currentCloudJob.ProjectId,
                    BuildId = currentCloudJob.BuildId,
                    BuildJob = currentCloudJob.BuildJob,
                    GroupName = currentCloudJob.GroupName,
                    FailedStartsCount = currentCloudJob.FailedStartsCount,
                    BuildWorkerImageId = currentCloudJob.BuildWorkerImageId,
                    ArtifactStorageId = currentCloudJob.ArtifactStorageId,
                    Created = DateTime.UtcNow
                };

                // Attaching the shared build job lets the cache and cloud id changes made to it
                // below be saved by the commit.
                scopedBuildJobRepository.Attach(cloudJob.BuildJob);

                var cacheName = cloud.BuildCacheName;

                if (!string.IsNullOrEmpty(cacheName))
                {
                    var cacheService = childScope.Resolve<IBuildCacheConfigurationService>();
                    var cacheModel = await cacheService.FindCacheByName(cloud.AccountId, cacheName);

                    if (cacheModel is not null)
                    {
                        cloudJob.BuildCacheId = cacheModel.BuildCacheId;
                        cloudJob.BuildJob.BuildCacheId = cacheModel.BuildCacheId;
                    }
                    else
                    {
                        // Returning here skips the delete, add and commit, so nothing is
                        // persisted; the caller still gets the unsaved job together with the
                        // error.
                        error = $"Build cache '{cacheName}' not found or access denied.";
                        return (cloudJob, error);
                    }
                }

                cloudJob.CloudOrGroupName = cloudName;
                cloudJob.BuildCloudId = cloud.BuildCloudId;
                cloudJob.BuildJob.BuildCloudId = cloud.BuildCloudId;

                // The old job is removed and the new one added before a single commit, so both
                // changes are saved together.
                scopedBuildCloudJobRepository.Delete(currentCloudJob);
                scopedBuildCloudJobRepository.Add(cloudJob);

                scopedUnitOfWork.Commit();

                return (cloudJob, error);
            }
        }

        /// <summary>
        /// Returns the incoming cloudId unchanged when no cloud fits or the strategy is
        /// unrecognised; otherwise returns the chosen cloud's id. In every path that reaches a
        /// choice step, the jobs counter of the resulting id is incremented.
        /// </summary>
        private async Task<(int CloudId, string Error)> FindCloudByAccount(BuildCloudJob currentCloudJob, string cloudName, int cloudAccountId, int accountJobTimeout, List<string> cloudNames, BuildCloudConfigurationModel headCloud, int cloudId)
        {
            string error = null;

            using (var childScope = scope.BeginLifetimeScope())
            {
                var scopedBuildCloudConfigurationService = childScope.Resolve<IBuildCloudConfigurationService>();
                eventLog.Info(EventLogSource.Scheduler, currentCloudJob.JobId, $"Fetching clouds with name/group '{cloudName}' for account {cloudAccountId}");
                // The cached account cloud list is preferred over a fresh load.
                var clouds = await scopedBuildCloudConfigurationService.GetAccountCloudsCache(cloudAccountId);

                // An empty cache or any entry without groups counts as stale: the list is reloaded
                // and written back to the cache only when it has entries.
                if (clouds.Count == 0 || clouds.Any(c => c.Groups is null))
                {
                    clouds = scopedBuildCloudConfigurationService.GetAccountCloudsForCache(cloudAccountId);
                    if (clouds.Count > 0)
                    {
                        await scopedBuildCloudConfigurationService.SaveAccountCloudsCache(cloudAccountId, clouds);
                    }
                }

                clouds = clouds
                    .Where(c =>
                    {
                        // Group membership is tested case-insensitively against each cloud's group
                        // list, so a cloud in several groups can serve any of them.
                        if (c.Groups.Contains(cloudName, StringComparer.OrdinalIgnoreCase) && c.Status.Equals("Active", StringComparison.OrdinalIgnoreCase))
                        {
                            if (!c.PlannedShutdownTime.HasValue
                                || (c.PlannedShutdownTime.HasValue && (c.PlannedShutdownTime.Value - DateTime.UtcNow).TotalMinutes > accountJobTimeout))
                            {
                                return c.Load < MAX_PROJECT_HISTORY_RECORDS;
                            }
                        }
                        return false;
                    })
                    .ToList();

                if (clouds.Count == 0)
                {
                    eventLog.Warning(EventLogSource.Scheduler, currentCloudJob.JobId, $"No active/free clouds found in group '{cloudName}' to re-schedule the job");
                    if (headCloud.ProvisionFallbackCloudName != null)
                    {
                        eventLog.Info(EventLogSource.Scheduler, currentCloudJob.JobId, "Fallback cloud(s) configured: " + headCloud.ProvisionFallbackCloudName);
                        cloudNames.AddRange(headCloud.ProvisionFallbackCloudName.SplitList());
                    }
                    if (cloudNames.Count > 10)
                    {
                        eventLog.Error(EventLogSource.Scheduler, currentCloudJob.JobId, "Fallback clouds stack is too big", string.Join("\n", cloudNames));
                        error = "Fallback clouds stack is too big.";
                    }
                    // Here cloudId is whatever the caller passed in, not a chosen cloud.
                    return (cloudId, error);
                }

                // Unlike RescheduleBuildJob, only an empty strategy or "evenly" takes the
                // lowest-load branch; any other unknown value selects nothing.
                if (string.IsNullOrEmpty(headCloud.GroupDistributionStrategy) || headCloud.GroupDistributionStrategy.Equals("evenly", StringComparison.OrdinalIgnoreCase))
                {
                    // select the first cloud with the lowest load
                    cloudId = clouds.OrderBy(c => c.Load).First().BuildCloudId;
                }
                else if (headCloud.GroupDistributionStrategy.Equals("roundrobin", StringComparison.OrdinalIgnoreCase))
                {
                    // The counter is reduced modulo the usable cloud count, as in
                    // RescheduleBuildJob, so 5 with 2 clouds picks index 1.
                    var roundRobinId = (int)(await scopedBuildCloudConfigurationService.GetCloudGroupRoundRobinCounter(cloudAccountId, cloudName) % clouds.Count);
                    if (roundRobinId > (clouds.Count - 1))
                    {
                        roundRobinId = 0;
                    }
                    cloudId = clouds.OrderBy(c => c.Load).ElementAt(roundRobinId).BuildCloudId;
                }
                else if (headCloud.GroupDistributionStrategy.Equals("random", StringComparison.OrdinalIgnoreCase))
                {
                    // The exclusive upper bound keeps the index inside the list of usable clouds.
                    var rnd = new Random().Next(0, clouds.Count);
                    cloudId = clouds.OrderBy(c => c.Name).ElementAt(rnd).BuildCloudId;
                }

                // This runs even when no strategy branch matched, so the counter of the passed-in
                // cloudId is then incremented.
                await scopedBuildCloudConfigurationService.IncrementBuildJobsCounter(cloudAccountId, cloudId);

                return (cloudId, error);
            }
        }
    }
}
