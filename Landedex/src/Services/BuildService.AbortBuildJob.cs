/*
 * Handles a worker that was given a build job but never reported that it started. The stuck
 * cloud-job record is loaded by worker id, and its failed start is counted. The job is then
 * retried on the same cloud or group, moved to a configured fallback, or failed outright. Each
 * resulting cloud or group name is tried in order to pick a new cloud, either under a distributed
 * lock through the cloud configuration service or through this service's own scheduling and
 * failover chain. On success the old record is replaced and messages to decommission the old
 * worker and provision the new one are added to the caller's task list. Otherwise the build job is
 * completed as failed.
 */
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Utilities;
using Autofac;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public partial class BuildService : IBuildService
    {
        /// <summary>
        /// Returns without doing anything when no cloud job matches workerId or its job is no
        /// longer starting. Queue sends are appended to tasks rather than awaited, so the caller
        /// must await them.
        /// </summary>
        private async Task AbortBuildJob(string workerId, List<Task> tasks)
        {
            // These are filled inside the first lifetime scope but read after it is disposed, so
            // everything later needed from currentCloudJob must be loaded inside that scope.
            BuildCloudJob currentCloudJob = null;
            int cloudAccountId = 0;
            List<string> cloudNames = null;

            using (var innerScope = this.scope.BeginLifetimeScope())
            {
                // Account, BuildJob.Job and BuildCloud are eagerly included because they are read
                // after the scope ends. FirstOrDefault yields null when no record has this worker
                // id, which leads to the early return below.
                currentCloudJob = innerScope.Resolve<IBuildCloudJobRepository>().GetMany(j => j.WorkerId == workerId)
                    .Include(j => j.Account)
                    .Include(j => j.BuildJob)
                    .ThenInclude(bj => bj.Job)
                    .Include(j => j.BuildCloud)
                    .FirstOrDefault();

                // Failover only applies while the job status still counts as starting. Any other
                // status, or a missing record, exits through the else branch.
                if (currentCloudJob != null && BuildStatus.IsStarting(currentCloudJob.BuildJob.Job.Status))
                {
                    // worker hasn't called greenlight yet
                    var accountJobTimeout = currentCloudJob.Account.BuildTimeoutMinutes;
                    var cloud = currentCloudJob.BuildCloud;

                    this.eventLog.Warning(EventLogSource.BuildJob, currentCloudJob.JobId, $"Worker {workerId} has not started the job - switching to failover cloud");

                    // The current cloud's failure counter is bumped before deciding whether to
                    // retry here or fall back.
                    await innerScope.Resolve<IBuildCloudConfigurationService>()
                        .IncrementCloudFailuresCounter(cloud);

                    string cloudOrGroupName = currentCloudJob.CloudOrGroupName;

                    // The incremented count lives on the detached entity and reaches the database
                    // only by being copied into the replacement record built later.
                    currentCloudJob.FailedStartsCount++;

                    // A null JobStartAttempts means one attempt, so the first failed start already
                    // hits the limit. With 3, failed starts 1 and 2 retry the same cloud/group and
                    // the third switches to the fallback.
                    var maxStartAttempts = cloud.JobStartAttempts ?? 1;

                    if (currentCloudJob.FailedStartsCount >= maxStartAttempts)
                    {
                        if (!string.IsNullOrEmpty(cloud.JobStartFailureFallbackCloudName))
                        {
                            cloudOrGroupName = cloud.JobStartFailureFallbackCloudName;
                            // The count is reset so the fallback cloud gets its own full set of
                            // start attempts.
                            currentCloudJob.FailedStartsCount = 0;

                            this.eventLog.Info(EventLogSource.BuildJob, currentCloudJob.JobId, $"Trying to schedule job to failover cloud/group: {cloudOrGroupName}");
                        }
                        else
                        {
                            this.eventLog.Error(EventLogSource.BuildJob, currentCloudJob.JobId, $"Build job has failed to start {currentCloudJob.FailedStartsCount} times on '{cloudOrGroupName}' cloud/group, but failover cloud is not configured.");

                            // With no fallback configured the build job is completed as failed and
                            // no rescheduling happens.
                            await innerScope.Resolve<IBuildService>()
                                .CompleteBuildJob(currentCloudJob.BuildJob, "failed", "Build job has failed to start, but backup cloud is not configured.");

                            return;
                        }
                    }
                    else
                    {
                        this.eventLog.Info(EventLogSource.BuildJob, currentCloudJob.JobId, $"Trying to schedule job to the same cloud/group (attempt {currentCloudJob.FailedStartsCount} of {maxStartAttempts}): {cloudOrGroupName}");
                    }

                    // The cloud's account id, not the job's, keys the cloud lookups and the
                    // account clouds mutex below.
                    cloudAccountId = currentCloudJob.BuildCloud.AccountId;

                    // The name may hold several clouds or groups; SplitList turns it into the list
                    // tried in order below.
                    cloudNames = cloudOrGroupName.SplitList().ToList();
                }
                else
                {
                    return;
                }
            }

            // error is set when a build cache is missing or every name fails. cloudJob holds the
            // replacement record once a cloud is chosen.
            string error = null;
            BuildCloudJob cloudJob = null;

            // The loop ends at the first name that produces a cloudJob or an error.
            for (int i = 0; i < cloudNames.Count; i++)
            {
                var cloudName = cloudNames[i];

                // A general setting chooses between the cached configuration-service path and this
                // service's in-process scheduling path.
                if (this.systemSettings.GetGeneralSettings().EnableJobsSchedulerCaching)
                {
                    var headCloud = default(BuildCloudConfigurationModel);
                    var accountCloudsMutex = default(string);

                    using (var tempScope = this.scope.BeginLifetimeScope())
                    {
                        var tempBuildCloudConfigurationService = tempScope.Resolve<IBuildCloudConfigurationService>();

                        // The head cloud and the mutex name are read in a short scope outside the
                        // lock.
                        headCloud = tempBuildCloudConfigurationService.GetCloudByGroupName(cloudAccountId, cloudName);
                        accountCloudsMutex = tempBuildCloudConfigurationService.GetAccountCloudsMutex(cloudAccountId);
                    }

                    // An unknown name is logged and skipped, and the next name is tried.
                    if (headCloud == null)
                    {
                        this.eventLog.Warning(EventLogSource.BuildJob, currentCloudJob.JobId, $"No clouds with name/group '{cloudName}' found.");

                        continue;
                    }

                    var cloudId = 0;

                    try
                    {
                        // Cloud selection runs under the account-wide distributed lock. cloudId
                        // stays 0 when GetFailoverCloud returns an empty string, meaning no cloud
                        // is available for this name.
                        await this.cache.RunWithDistributedLockAsync(accountCloudsMutex, async () =>
                        {
                            using (var lockScope = this.scope.BeginLifetimeScope())
                            {
                                var service = lockScope.Resolve<IBuildCloudConfigurationService>();

                                var json = await service.GetFailoverCloud(cloudAccountId, cloudName);

                                if (!string.IsNullOrEmpty(json))
                                {
                                    CloudService.SelectCloudResult cloudResult = JsonConvert.DeserializeObject<CloudService.SelectCloudResult>(json);
                                    cloudId = cloudResult.BuildCloudId;
                                }
                            }
                        });
                    }
                    catch (Exception exception)
                    {
                        // The account clouds cache is invalidated before rethrowing, so the whole
                        // method fails with the exception and the build job is not completed here.
                        Trace.TraceError("Error assigning an alternative cloud: {0}", exception);

                        using (var tempScope = this.scope.BeginLifetimeScope())
                        {
                            await tempScope.Resolve<IBuildCloudConfigurationService>()
                                .InvalidateAccountCloudsCache(cloudAccountId);
                        }

                        throw;
                    }

                    // When cloudId is 0 nothing is rescheduled for this name and the loop moves to
                    // the next one.
                    if (cloudId > 0)
                    {
                        try
                        {
                            using (var tempScope = this.scope.BeginLifetimeScope())
                            {
                                var tempBuildCloudConfigurationService = tempScope.Resolve<IBuildCloudConfigurationService>();
                                var tempBuildRepository = tempScope.Resolve<IBuildRepository>();
                                var tempBuildJobRepository = tempScope.Resolve<IBuildJobRepository>();
                                var tempBuildCloudJobRepository = tempScope.Resolve<IBuildCloudJobRepository>();
                                var tempAccountQueuedJobRepository = tempScope.Resolve<IAccountQueuedJobRepository>();
                                var tempUnitOfWork = tempScope.Resolve<IUnitOfWork>();

                                var cloud = tempBuildCloudConfigurationService.GetCloudById(cloudId);

                                this.eventLog.Info(EventLogSource.BuildJob, currentCloudJob.JobId, $"Job re-scheduled to cloud {cloud.BuildCloudId}");

                                // The replacement record gets a fresh worker id; the "N" format
                                // gives 32 hex digits without dashes. It copies the old record's
                                // identifiers and its FailedStartsCount.
                                cloudJob = new BuildCloudJob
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

                                // BuildJob was loaded in an already disposed scope. Attaching it
                                // here lets this unit of work track the BuildCacheId and
                                // BuildCloudId changes made to it.
                                tempBuildJobRepository.Attach(cloudJob.BuildJob);

                                var buildCacheName = cloud.BuildCacheName;

                                if (!string.IsNullOrEmpty(buildCacheName))
                                {
                                    var buildCache = await tempScope.Resolve<IBuildCacheConfigurationService>()
                                        .FindCacheByName(cloud.AccountId, buildCacheName);

                                    if (buildCache != null)
                                    {
                                        cloudJob.BuildCacheId = buildCache.BuildCacheId;
                                        cloudJob.BuildJob.BuildCacheId = buildCache.BuildCacheId;
                                    }
                                    else
                                    {
                                        // The break leaves the outer for loop before Commit, so
                                        // nothing is saved and the error later fails the build
                                        // job.
                                        error = $"Build cache '{buildCacheName}' not found or access denied.";
                                        break;
                                    }
                                }

                                cloudJob.CloudOrGroupName = cloudName;
                                cloudJob.BuildCloudId = cloud.BuildCloudId;
                                cloudJob.BuildJob.BuildCloudId = cloud.BuildCloudId;

                                // Deleting the old record and adding the new one in a single
                                // Commit swaps which worker id is tied to the job.
                                tempBuildCloudJobRepository.Delete(currentCloudJob);
                                tempBuildCloudJobRepository.Add(cloudJob);

                                tempUnitOfWork.Commit();
                            }
                        }
                        catch (Exception exception)
                        {
                            // Only the exception message is logged here. As above, the cache is
                            // invalidated and the exception rethrown.
                            Trace.TraceError("Error switching to an alternative cloud: {0}", exception.Message);

                            using (var tempScope = this.scope.BeginLifetimeScope())
                            {
                                await tempScope.Resolve<IBuildCloudConfigurationService>()
                                    .InvalidateAccountCloudsCache(cloudAccountId);
                            }

                            throw;
                        }
                    }
                }
                else
                {
                    // This path uses this service's own scheduling members, locked on the mutex
                    // from its own GetAccountCloudsMutex for the same account.
                    await this.cache.RunWithDistributedLockAsync(this.GetAccountCloudsMutex(cloudAccountId), async () =>
                    {
                        // Snapshots of clouds with workers and per-cloud job counts are taken
                        // inside the lock and handed to TryAssignCloud.
                        var activeClouds = await this.GetCloudsWithWorkers();
                        var activeJobCounts = await this.GetCloudJobCounts();

                        var headCloud = GetCloudByName(cloudName);

                        // This holds because the outer loop breaks as soon as cloudJob is
                        // non-null.
                        Debug.Assert(cloudJob == null);

                        cloudJob = await TryAssignCloud(cloudType: headCloud.CloudType, maxJobsPerCloud: headCloud.MaximumJobsPerCloud, activeClouds, activeJobCounts);

                        string nextCloud = null;

                        if (cloudJob == null)
                        {
                            // The failover target's name comes from FailoverCloudType when set.
                            // Otherwise it comes from the cloud found through FailoverCloudId, and
                            // stays null if that lookup finds nothing.
                            if (headCloud.FailoverCloudType is not null)
                            {
                                nextCloud = headCloud.FailoverCloudType.Name;
                            }
                            else if (headCloud.FailoverCloudType is null && headCloud.FailoverCloudId != null)
                            {
                                var nextHeadCloud = GetCloudByFailoverId(headCloud.FailoverCloudId);

                                if (nextHeadCloud != null)
                                {
                                    nextCloud = nextHeadCloud.CloudType.Name;
                                }
                            }
                        }

                        // switch to the failover cloud
                        while (cloudJob == null && nextCloud != null)
                        {
                            // Each pass asks the configuration service for a cloud of type
                            // nextCloud. A non-empty reply supplies both a cloud id to schedule
                            // and the next type name, so the chain continues while ScheduleCloud
                            // returns null. An empty reply ends the chain.
                            string json;

                            using (var tempScope = this.scope.BeginLifetimeScope())
                            {
                                var tempBuildCloudConfigurationService = tempScope.Resolve<IBuildCloudConfigurationService>();

                                json = await tempBuildCloudConfigurationService.GetFailoverCloud(cloudAccountId, nextCloud);
                            }

                            if (!string.IsNullOrEmpty(json))
                            {
                                CloudService.SelectCloudResult cloudResult = JsonConvert.DeserializeObject<CloudService.SelectCloudResult>(json);
                                long cloudId = cloudResult.BuildCloudId;
                                nextCloud = cloudResult.CloudType.Name;

                                cloudJob = await ScheduleCloud(cloudJob, cloudId);
                            }
                            else
                            {
                                nextCloud = null;
                            }
                        }
                    });
                }

                // This stops trying further names once a cloud is chosen or an error is set.
                if (cloudJob != null || error != null)
                    break;
            }

            // Both queue messages are only started and collected in tasks; the decommission
            // message carries the old record's job, cloud and worker ids.
            if (cloudJob != null && error == null)
            {
                // also decommission old cloud
                tasks.Add(this.queueService.SendMessageAsync(this.BuildManagerQueue, false, null, new Dictionary<string, object>
                {
                    { "Operation", "DecommissionCloudWorker" },
                    { "JobId", currentCloudJob.JobId },
                    { "BuildCloudId", currentCloudJob.BuildCloudId },
                    { "WorkerId", currentCloudJob.WorkerId }
                }));

                // currentCloudJob still holds the old cloud and worker ids even though its record
                // was deleted.
                this.eventLog.Info(EventLogSource.BuildJob, currentCloudJob.JobId, $"Decommission old worker in cloud {currentCloudJob.BuildCloudId}: {currentCloudJob.WorkerId}");

                // start new cloud
                tasks.Add(this.queueService.SendMessageAsync(this.BuildManagerQueue, false, null, new Dictionary<string, object>
                {
                    { "Operation", "ProvisionCloudWorker" },
                    { "WorkerId", cloudJob.WorkerId }
                }));

                // The provision message carries only the new worker id, by which the new record
                // can be found.
                this.eventLog.Info(EventLogSource.BuildJob, currentCloudJob.JobId, $"Provision new worker in cloud {cloudJob.BuildCloudId}: {cloudJob.WorkerId}");
            }
            else if (cloudJob == null && error == null)
            {
                // This is reached only when every name was tried without a cloud being chosen or a
                // specific error being set.
                var namesCsv = string.Join(", ", cloudNames);

                error = $"Cannot fail over job to clouds/groups '{namesCsv}'. All clouds within the group are either failing, or offline, or busy.";
            }

            if (error != null)
            {
                using (var newScope = this.scope.BeginLifetimeScope())
                {
                    // BuildJob comes from a disposed scope and is attached here so this scope's
                    // context can track the changes CompleteBuildJob makes.
                    newScope.Resolve<IBuildJobRepository>().Attach(currentCloudJob.BuildJob);
                    await newScope.Resolve<IBuildService>().CompleteBuildJob(currentCloudJob.BuildJob, "failed", error);
                }
            }
        }
    }
}
