/*
 * Assigns an account's queued build jobs to build cloud workers in one pass. It reads a slice of
 * the queue and the running cloud jobs, and it blocks the account when that slice is full. From
 * the plan it works out how many hosted slots and account-owned (hybrid) slots are free. Jobs are
 * then walked oldest first: each must pass project, group and dependency limits, gets an image and
 * a list of cloud names, and claims a worker under a distributed lock by one of two paths chosen
 * by a system setting. A claim is saved and dequeued in one commit, and provisioning messages and
 * events go into the caller's tasks list unawaited.
 */
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Autofac;
using Microsoft.EntityFrameworkCore;
using NCrontab;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Landedex.Services
{
    public partial class BuildService : IBuildService
    {
        /// <summary>
        /// Runs one scheduling pass for accountId. account and plan supply the flags and
        /// concurrency limits, queueLength caps how many queued jobs are read, and tasks receives
        /// queue sends and event notifications that this method starts but never awaits. It returns
        /// without scheduling when the queue is empty or full. Exceptions from the cloud-claiming
        /// code propagate out and end the pass for the remaining jobs.
        /// </summary>
        private async Task TryScheduleBuilds(int accountId, Account account, Plan plan, int queueLength, List<Task> tasks)
        {
            // load all unassigned jobs from the queue
            var queuedJobs = accountQueuedJobRepository.GetMany(j => j.AccountId == accountId &&
                    !j.Project.IsDeleted && !j.Build.IsDeleted)
                .Take(queueLength)
                .OrderByDescending(j => j.BuildPriority.HasValue)
                .ThenBy(j => j.BuildPriority.HasValue ? j.BuildPriority.Value : 0)
                .Include(j => j.BuildJob)
                    .ThenInclude(bj => bj.Job)
                .Include(j => j.Build)
                .ToList();

            // sort jobs by creation date
            queuedJobs = queuedJobs.OrderBy(j => j.Created).ToList();

            // if no jobs on a queue
            if (queuedJobs.Count == 0)
            {
                // Nothing is queued, so no account change is made and no task is added.
                return;
            }

            // if there are too many jobs in the queue
            if (queuedJobs.Count == queueLength)
            {
                // block the account
                account.Blocked = true;
                // Because the query took at most queueLength rows, a count equal to it means the
                // queue holds at least that many. With queueLength 50, exactly 50 queued jobs
                // already trigger the block, and no job in the slice is scheduled.
                account.Notes = $"Jobs queue exceed allowed size: {queueLength}";
                accountRepository.Update(account);
                // The block is committed at once and the method returns, so the fetched jobs stay
                // in the queue untouched.
                unitOfWork.Commit();
                return;
            }

            // get running jobs in any cloud
            var cloudRunningJobs = buildCloudJobRepository.GetMany(bcj => bcj.AccountId == accountId).Select(bcj => new BuildCloudJobNewModel
            {
                WorkerId = bcj.WorkerId,
                BuildCloudId = bcj.BuildCloudId,
                BuildCloudAccountId = bcj.BuildCloud.AccountId,
                AccountId = bcj.AccountId,
                ProjectId = bcj.ProjectId,
                BuildId = bcj.BuildId,
                JobId = bcj.JobId,
                BuildWorkerImageId = bcj.BuildWorkerImageId,
                BuildCacheId = bcj.BuildCacheId,
                ArtifactStorageId = bcj.ArtifactStorageId,
                FailedStartsCount = bcj.FailedStartsCount,
                JobName = bcj.BuildJob.Job.Name,
                GroupName = bcj.GroupName,
                Created = bcj.Created,
                Updated = bcj.Updated
            }).AsNoTracking().ToList();

            // currently running jobs in any cloud
            var currentlyRunningCloudJobsCount = cloudRunningJobs.Count(j => j.BuildCloudAccountId == accountId);

            // and in non-account owned clouds
            var currentlyRunningHostedJobsCount = cloudRunningJobs.Count - currentlyRunningCloudJobsCount;

            // running jobs grouped by project
            var projectRunningJobs = cloudRunningJobs
                .GroupBy(j => j.ProjectId)
                .ToDictionary(g => g.Key, g => g.Count());

            // running jobs configured by group attribute
            var groupRunningJobs = cloudRunningJobs
                .GroupBy(j => $"{j.BuildId}-{j.GroupName}")
                .ToDictionary(g => g.Key, g => g.Count());

            // how many jobs can be assigned in hybrid cloud (hostedJobsToRun for hosted)
            var hybridJobsToRun = account.AllowCustomBuildEnvironment ? plan.PrivateCloudConcurrentJobs - currentlyRunningCloudJobsCount : 0;

            // how many jobs can be assigned to landedex hosted clouds
            var hostedJobsToRun = plan.ConcurrentJobs - currentlyRunningHostedJobsCount;

            // Holds images resolved during this pass, keyed by account id and the job's image
            // override, compared case-insensitively. A null override gives a key such as "12_".
            // Only successful lookups are stored, so a failing override is looked up again for
            // each job that uses it.
            var imageCache = new Dictionary<string, BuildWorkerImage>(StringComparer.OrdinalIgnoreCase);

            // Records whether a cloud name or group belongs to the account, keyed as accountId
            // plus cloud name and compared case-insensitively. Both true and false results are
            // kept for the rest of the pass.
            var cloudAvailableCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

            // Collects the strings returned by CompleteBuildJob for every job failed in this pass;
            // any queued job whose JobId appears here is skipped later in the loop.
            var completeLog = new List<string>();

            // start queued jobs if there is free space
            foreach (var queuedJob in queuedJobs)
            {
                // all jobs in hosted clouds are busy
                if (hostedJobsToRun <= 0 && hybridJobsToRun <= 0) break;

                // Skips a job whose id came back from an earlier CompleteBuildJob call in this
                // pass, so a job that has already been completed is not scheduled again.
                if (completeLog.Contains(queuedJob.JobId)) continue;

                // don't allow to schedule new job if exceed max jobs per project
                if (queuedJob.MaxJobsPerProject.HasValue && projectRunningJobs.ContainsKey(queuedJob.ProjectId) && projectRunningJobs[queuedJob.ProjectId] >= queuedJob.MaxJobsPerProject.Value) continue;

                // don't allow to schedule new job if exceed max jobs per group
                var groupKey = $"{queuedJob.BuildId}-{queuedJob.BuildJob.Job.GroupName}";
                // The group limit uses the same key as groupRunningJobs, build id plus group name,
                // so it applies within one build. For build 42 and group "tests" the key is
                // "42-tests", and a job with no group name uses "42-".
                if (queuedJob.MaxJobsPerGroup.HasValue && groupRunningJobs.ContainsKey(groupKey) && groupRunningJobs[groupKey] >= queuedJob.MaxJobsPerGroup.Value) continue;

                // check that none of the dependent groups are not in queued or running state
                if (queuedJob.BuildJob.Job.DependsOnGroupNames != null)
                {
                    // assume no violation
                    var violationFound = false;

                    // parse groups from string, split by comma
                    foreach (var dependsOn in queuedJob.BuildJob.Job.DependsOnGroupNames.SplitList())
                    {
                        // check for queued and running jobs in the same group
                        if (queuedJobs.Any(j => j.BuildId == queuedJob.BuildId && j.JobId != queuedJob.JobId && j.BuildJob.Job.GroupName == dependsOn)
                            || cloudRunningJobs.Any(j => j.BuildId == queuedJob.BuildId && j.JobId != queuedJob.JobId && j.GroupName == dependsOn))
                        {
                            // cancel, no point to check other groups
                            violationFound = true;
                            // One blocking group is enough, so the remaining dependency names are
                            // not checked and the job stays queued.
                            break;
                        }
                    }

                    // queuedJobs is never shrunk as jobs are dequeued during the pass. A job
                    // assigned earlier in this same loop therefore still counts here as queued in
                    // its group.
                    if (violationFound) continue;
                }

                // Set when one of the job's cloud names belongs to the account. It decides which
                // slot counter, hybrid or hosted, is checked and decremented. The cloudAccountId
                // below starts at 1 and becomes accountId only in that case; it selects whose
                // clouds, mutex and caches are used.
                var isHybridJob = false;

                // get image
                BuildWorkerImage image = null;

                // cloud account id
                var cloudAccountId = 1;

                // cloud name/group name
                List<string> cloudNames = null;

                // check if provided custom image exists
                var imageCacheKey = $"{accountId}_{queuedJob.ImageOverride}";

                // A cache hit reuses the image and skips the GetBuildWorkerImage call.
                if (imageCache.ContainsKey(imageCacheKey))
                {
                    image = imageCache[imageCacheKey];
                }
                else
                {
                    // A lookup exception fails only this job: CompleteBuildJob marks it "failed"
                    // with the exception message, and the loop moves on without using a slot.
                    try
                    {
                        image = GetBuildWorkerImage(account, queuedJob.ImageOverride);
                        // The image is stored only after a successful lookup.
                        imageCache[imageCacheKey] = image;
                    }
                    catch (Exception ex)
                    {
                        completeLog.AddRange(await CompleteBuildJob(queuedJob.BuildJob, "failed", ex.Message));
                        continue;
                    }
                }

                // assume default cloud
                var cloudName = account.BuildCloudName;

                // Cloud name precedence, from lowest to highest, is the account default, then the
                // image's cloud, then the job's CloudOverride.
                if (!string.IsNullOrEmpty(image.BuildCloudName))
                {
                    cloudName = image.BuildCloudName;
                }

                // Only a null override is skipped. An empty CloudOverride replaces the earlier
                // name, and the job then fails at the next check.
                if (queuedJob.CloudOverride != null)
                {
                    cloudName = queuedJob.CloudOverride;
                }

                if (string.IsNullOrEmpty(cloudName))
                {
                    // With no cloud name at all, the job is completed as failed and no slot is
                    // used.
                    completeLog.AddRange(await CompleteBuildJob(queuedJob.BuildJob, "failed", "No build cloud defined on neither account, nor image, nor build level."));
                    continue;
                }

                // SplitList turns the name into the list of clouds or groups that the while loop
                // below tries in order.
                cloudNames = cloudName.SplitList().ToList();

                // Only accounts allowed a custom build environment can own clouds; for every other
                // account the job stays hosted.
                if (account.AllowCustomBuildEnvironment)
                {
                    foreach (var cloud in cloudNames)
                    {
                        // optimization to avoid querying clouds list every time
                        // if not owned by account
                        var isAvailable = false;

                        // The cache key pairs the account with the cloud name, for example
                        // "12_mycloud".
                        var available = $"{accountId}_{cloud}";

                        if (cloudAvailableCache.ContainsKey(available))
                        {
                            isAvailable = cloudAvailableCache[available];
                        }
                        else
                        {
                            // A name counts as owned when GetCloudByGroupName finds it under the
                            // account's own id.
                            isAvailable = buildCloudConfigurationService.GetCloudByGroupName(accountId, cloud) != null;
                            cloudAvailableCache[available] = isAvailable;
                        }

                        // The first owned name makes the whole job hybrid and stops the search.
                        if (isAvailable)
                        {
                            isHybridJob = true;
                            // From here on, every name in the list, including ones that are not
                            // owned, is resolved against the account's own clouds.
                            cloudAccountId = accountId;
                            break;
                        }
                    }
                }

                // no free space - try to schedule in next project/group, maybe they have hybrid cloud
                if (isHybridJob && hybridJobsToRun <= 0 || !isHybridJob && hostedJobsToRun <= 0) continue;

                // Getting past the slot check above means the counter for this job's kind is still
                // positive. Because && binds tighter than ||, a hybrid job is held back only by
                // hybridJobsToRun and a hosted job only by hostedJobsToRun.
                eventLog.Info(EventLogSource.System, queuedJob.JobId, "Started scheduling job",
                    $"Account queue: {queuedJobs.Count} job(s)\n" +
                    $"Running jobs: {cloudRunningJobs.Count} job(s)\n" +
                    $"Hosted jobs to run: {hostedJobsToRun} ({plan.ConcurrentJobs} max)\n" +
                    $"Hybrid jobs to run: {hybridJobsToRun} ({plan.PrivateCloudConcurrentJobs} max)");

                eventLog.Info(EventLogSource.System, queuedJob.JobId, $"Image found: {image.Name} ({image.BuildWorkerImageId})");

                // Index into cloudNames. It advances only when a cloud name yields neither an
                // assignment nor an error.
                var counter = 0;

                // Set when artifact storage or build cache is not found, or when no cloud accepted
                // the job. Any non-null value fails the job after the loop.
                string error = null;

                // Created only once a cloud slot is claimed. A non-null value with a null error
                // means the job was registered and dequeued.
                BuildCloudJob cloudJob = null;

                // These payloads are filled in during the claim but raised only after a successful
                // assignment. The build payload stays null unless this job moved its build out of
                // "queued".
                BuildJobStatusChangedEventArgs jobStatusChangedEventArgs = null;
                BuildDetailsChangedEventArgs buildDetailsChangedEventArgs = null;

                // loop through all possible clouds
                while (counter < cloudNames.Count)
                {
                    // The current cloud name or group, resolved against the clouds of
                    // cloudAccountId.
                    var cloudName2 = cloudNames[counter];

                    // The settings are read again for every cloud name tried.
                    var systemGeneralSettings = systemSettings.GetGeneralSettings();

                    // Caching path: the head cloud for the name is resolved first, then a worker
                    // slot is claimed inside a lock keyed by the service's account-clouds mutex.
                    if (systemGeneralSettings.EnableJobsSchedulerCaching)
                    {
                        BuildCloudConfigurationModel headCloud = null;
                        string accountCloudsMutex = default;

                        headCloud = buildCloudConfigurationService.GetCloudByGroupName(cloudAccountId, cloudName2);
                        accountCloudsMutex = buildCloudConfigurationService.GetAccountCloudsMutex(cloudAccountId);

                        // An unknown name or group only produces a warning, and the next name in
                        // the list is tried.
                        if (headCloud == null)
                        {
                            eventLog.Warning(EventLogSource.System, queuedJob.JobId, $"No clouds with name/group '{cloudName2}' found.");
                            counter++;
                            continue;
                        }

                        // 0 means not yet decided, -1 means no cloud is available, and a positive
                        // value is the claimed cloud's id. The lock callback writes it, and the
                        // code reads it after the lock is released.
                        var cloudId = 0;

                        try
                        {
                            // The validity check, free-space probe and worker reservation all run
                            // inside one RunWithDistributedLockAsync call on the account mutex, so
                            // another holder of that lock cannot come between the probe and the
                            // write.
                            await cache.RunWithDistributedLockAsync(accountCloudsMutex, async () =>
                            {
                                // Always true on the callback's first run, since cloudId is set to
                                // 0 for each cloud name.
                                if (cloudId == 0)
                                {
                                    // clouds were changed (deleted probably)
                                    if (!buildCloudConfigurationService.ValidateWorkerId(cloudAccountId))
                                    {
                                        // no available clouds
                                        cloudId = -1;
                                    }
                                    else
                                    {
                                        // Probes the concurrency limits of the head cloud;
                                        // HasFreeSpace and FreeWorkerId decide the claim.
                                        var limitsProbed = buildCloudConfigurationService.GetDistributedLimitsConcurrent(cloudAccountId, headCloud.BuildCloudId);

                                        if (limitsProbed.HasFreeSpace)
                                        {
                                            var workerId = limitsProbed.FreeWorkerId;
                                            var jobId = queuedJob.JobId;
                                            // sessionTimeout is how long the worker hash written
                                            // below exists.
                                            var sessionTimeout = TimeSpan.FromMinutes(45);

                                            // Reservation key per worker: cloudAccountId 12 and
                                            // worker 3 give "worker:12:3". The hash records which
                                            // account, cloud and job hold the worker.
                                            var key = $"worker:{cloudAccountId}:{workerId}";

                                            await cache.HashAddAsync(key, new CacheHashEntry[] {
                                                new CacheHashEntry { FieldName = "AccountId", Value = cloudAccountId },
                                                new CacheHashEntry { FieldName = "BuildCloudId", Value = headCloud.BuildCloudId },
                                                new CacheHashEntry { FieldName = "JobId", Value = jobId }
                                            });

                                            // The reservation expires 45 minutes after this call.
                                            await cache.ExpireAsync(key, sessionTimeout);

                                            // The account's cached cloud data is cleared after the
                                            // reservation is written, while the lock is still
                                            // held.
                                            await buildCloudConfigurationService.InvalidateAccountCloudsCache(cloudAccountId);

                                            // The job is assigned to the head cloud itself, and
                                            // that id is loaded again through GetCloudById below.
                                            cloudId = headCloud.BuildCloudId;
                                        }
                                        else
                                        {
                                            // no free space in cloud
                                            cloudId = -1;
                                        }
                                    }
                                }
                            });
                        }
                        catch (Exception ex)
                        {
                            // On any lock or claim failure the cache is invalidated and the
                            // exception rethrown. This ends the whole pass, and the queued job
                            // stays in the queue.
                            Trace.TraceError("Error assigning a cloud: {0}", ex);

                            // invalidate cache on error
                            await buildCloudConfigurationService.InvalidateAccountCloudsCache(cloudAccountId);

                            throw;
                        }

                        // Both -1 and 0 fall through with cloudJob null, so the loop moves on to
                        // the next cloud name.
                        if (cloudId > 0)
                        {
                            try
                            {
                                // Loads the claimed cloud's configuration for its artifact storage
                                // and build cache names.
                                var childCloud = buildCloudConfigurationService.GetCloudById(cloudId);

                                // The WorkerId is a new GUID in "N" format (32 hex characters). It
                                // is later sent in the ProvisionCloudWorker message.
                                cloudJob = new BuildCloudJob
                                {
                                    WorkerId = Guid.NewGuid().ToString("N"),
                                    AccountId = queuedJob.AccountId,
                                    ProjectId = queuedJob.ProjectId,
                                    BuildId = queuedJob.BuildId,
                                    BuildJob = queuedJob.BuildJob,
                                    GroupName = queuedJob.BuildJob.Job.GroupName,
                                    Created = DateTime.UtcNow
                                };

                                // update image on job level
                                cloudJob.BuildWorkerImageId = image.BuildWorkerImageId;

                                // update image on build job level
                                cloudJob.BuildJob.BuildWorkerImageId = image.BuildWorkerImageId;

                                // CloudOrGroupName keeps the list entry that produced the
                                // assignment, which may be a group name rather than the cloud's
                                // own name.
                                cloudJob.CloudOrGroupName = cloudName2;

                                // update build cloud on job level
                                cloudJob.BuildCloudId = childCloud.BuildCloudId;

                                // update build cloud on build job level
                                cloudJob.BuildJob.BuildCloudId = childCloud.BuildCloudId;

                                // update artifact storage on job level
                                var artifactStorageName = queuedJob.ArtifactStorageOverride;

                                // Artifact storage precedence is the job override, then the
                                // cloud's setting, then the system default.
                                if (string.IsNullOrEmpty(artifactStorageName))
                                {
                                    artifactStorageName = childCloud.ArtifactStorageName;

                                    eventLog.Info(EventLogSource.System, queuedJob.JobId, $"Artifact storage configured on cloud level: {artifactStorageName}");
                                }
                                else
                                {
                                    eventLog.Info(EventLogSource.System, queuedJob.JobId, $"Artifact storage set in job config: {artifactStorageName}");
                                }

                                // Checked again after the cloud fallback, so an empty override
                                // together with an empty cloud value reaches the system default.
                                if (string.IsNullOrEmpty(artifactStorageName))
                                {
                                    artifactStorageName = systemSettings.GetBuildEnvironmentSettings().ArtifactStorage;

                                    eventLog.Info(EventLogSource.System, queuedJob.JobId, $"Artifact storage configured on system level: {artifactStorageName}");
                                }

                                // Storage is looked up with the job's account even when the cloud
                                // belongs to another account id.
                                var artifactStorage = await artifactStorageConfigurationService.FindStorageByName(account, artifactStorageName);

                                if (artifactStorage != null)
                                {
                                    cloudJob.ArtifactStorageId = artifactStorage.ArtifactStorageId;
                                    cloudJob.BuildJob.ArtifactStorageId = artifactStorage.ArtifactStorageId;
                                }
                                else
                                {
                                    eventLog.Error(EventLogSource.System, queuedJob.JobId, $"Artifact storage '{artifactStorageName}' not found or access denied");

                                    error = $"Artifact storage '{artifactStorageName}' not found or access denied.";

                                    // This break leaves the while loop with both cloudJob and
                                    // error set, so the job is failed after the loop. Nothing has
                                    // been committed for the assignment yet, and no counter is
                                    // decremented.
                                    break;
                                }

                                // update cache on job level
                                var cacheName = queuedJob.CacheOverride;

                                // The build cache is optional: an empty name only logs a warning,
                                // while a named cache that cannot be found fails the job.
                                if (string.IsNullOrEmpty(cacheName))
                                {
                                    cacheName = childCloud.BuildCacheName;

                                    eventLog.Info(EventLogSource.System, queuedJob.JobId, $"Build cache configured on cloud level: {cacheName}");
                                }
                                else
                                {
                                    eventLog.Info(EventLogSource.System, queuedJob.JobId, $"Build cache set in job config: {cacheName}");
                                }

                                if (!string.IsNullOrEmpty(cacheName))
                                {
                                    // The cache lookup uses cloudAccountId, whereas the storage
                                    // lookup above uses the account.
                                    var buildCache = await buildCacheConfigurationService.FindCacheByName(cloudAccountId, cacheName);

                                    if (buildCache != null)
                                    {
                                        cloudJob.BuildCacheId = buildCache.BuildCacheId;
                                        cloudJob.BuildJob.BuildCacheId = buildCache.BuildCacheId;
                                    }
                                    else
                                    {
                                        error = $"Build cache '{cacheName}' not found or access denied.";

                                        eventLog.Error(EventLogSource.System, queuedJob.JobId, $"Build cache '{cacheName}' not found or access denied");

                                        // Same exit as the storage failure: the while loop ends
                                        // and the job is failed below.
                                        break;
                                    }
                                }
                                else
                                {
                                    eventLog.Warning(EventLogSource.System, queuedJob.JobId, "Build cache is not configured for the job");
                                }

                                // update job status
                                queuedJob.BuildJob.Job.Status = "starting";
                                // The job's new "starting" state is held in memory until the
                                // commit below saves it together with the new BuildCloudJob.
                                queuedJob.BuildJob.Job.Updated = DateTime.UtcNow;

                                // Built now but raised only after the loop, once the assignment is
                                // confirmed with no error.
                                jobStatusChangedEventArgs = new BuildJobStatusChangedEventArgs
                                {
                                    JobId = queuedJob.BuildJob.JobId,
                                    Status = queuedJob.BuildJob.Job.Status
                                };

                                // update build status
                                if (queuedJob.Build.Status == "queued")
                                {
                                    // Only the first job of a build moves the build out of
                                    // "queued". Later jobs of the same build find it "starting"
                                    // and raise no build event.
                                    queuedJob.Build.Status = "starting";
                                    queuedJob.Build.Updated = DateTime.UtcNow;

                                    buildDetailsChangedEventArgs = new BuildDetailsChangedEventArgs
                                    {
                                        BuildId = queuedJob.BuildId,
                                        Status = queuedJob.Build.Status,
                                        Finished = queuedJob.Build.Finished
                                    };
                                }

                                // register job
                                buildCloudJobRepository.Add(cloudJob);

                                // dequeue job
                                accountQueuedJobRepository.Delete(queuedJob);
                                // A single Commit call writes the new cloud job, the queue entry
                                // removal and the status changes.
                                unitOfWork.Commit();

                                // job assigned to cloud
                                if (isHybridJob)
                                {
                                    // Uses up a slot of the job's kind, so the break at the top of
                                    // the loop and the slot check see it for the next queued job.
                                    hybridJobsToRun--;
                                }
                                else
                                {
                                    hostedJobsToRun--;
                                }

                                // project jobs
                                if (projectRunningJobs.ContainsKey(cloudJob.ProjectId))
                                {
                                    // Keeps the per-project count current so MaxJobsPerProject
                                    // also counts jobs assigned earlier in this pass. With a limit
                                    // of 2 and 1 running, one more job gets in; the count then
                                    // reaches 2 and the next job is skipped.
                                    projectRunningJobs[cloudJob.ProjectId]++;
                                }
                                else
                                {
                                    projectRunningJobs[cloudJob.ProjectId] = 1;
                                }

                                // group jobs
                                if (groupRunningJobs.ContainsKey(groupKey))
                                {
                                    // Same for groups, using the groupKey built at the group-limit
                                    // check.
                                    groupRunningJobs[groupKey]++;
                                }
                                else
                                {
                                    groupRunningJobs[groupKey] = 1;
                                }
                            }
                            catch
                            {
                                // invalidate cache on error
                                using (var scope = this.scope.BeginLifetimeScope())
                                {
                                    // Cache invalidation goes through a service resolved from a
                                    // new child Autofac lifetime scope, which is disposed after
                                    // the call. The exception is then rethrown and ends the pass.
                                    await scope.Resolve<IBuildCloudConfigurationService>().InvalidateAccountCloudsCache(cloudAccountId);
                                }

                                throw;
                            }
                        }
                    }
                    else
                    {
                        // Non-caching path: online clouds matching the name or group are listed
                        // and taken from inside the lock returned by GetAccountCloudsMutex.
                        try
                        {
                            await cache.RunWithDistributedLockAsync(GetAccountCloudsMutex(cloudAccountId), async () =>
                            {
                                // get clouds (ordered to start from usage counter = 1) matched by group or name
                                var cloudsList = buildCloudConfigurationService.GetListByGroupOrName(cloudAccountId, cloudName2, image.OsType, 1)
                                    .Where(c => !c.IsOffline).ToList();

                                // clouds found
                                if (cloudsList.Count > 0)
                                {
                                    // loop all clouds until there is free job slot
                                    foreach (var childCloud in cloudsList)
                                    {
                                        // Every path through this loop body ends in break, so only
                                        // the first online cloud in the list is ever used. An
                                        // empty list leaves cloudJob null, and the next name is
                                        // tried.
                                        cloudJob = new BuildCloudJob
                                        {
                                            WorkerId = Guid.NewGuid().ToString("N"),
                                            AccountId = queuedJob.AccountId,
                                            ProjectId = queuedJob.ProjectId,
                                            BuildId = queuedJob.BuildId,
                                            BuildJob = queuedJob.BuildJob,
                                            GroupName = queuedJob.BuildJob.Job.GroupName,
                                            Created = DateTime.UtcNow
                                        };

                                        // The cloud here comes straight from the listed clouds
                                        // rather than from a worker reservation.
                                        cloudJob.BuildWorkerImageId = image.BuildWorkerImageId;
                                        cloudJob.BuildJob.BuildWorkerImageId = image.BuildWorkerImageId;

                                        cloudJob.CloudOrGroupName = cloudName2;

                                        // set hosted cloud
                                        cloudJob.BuildCloudId = childCloud.BuildCloudId;

                                        // update artifact storage on build job level
                                        var artifactStorageName = queuedJob.ArtifactStorageOverride;

                                        // Same storage precedence as the caching path: job
                                        // override, cloud setting, system default.
                                        if (string.IsNullOrEmpty(artifactStorageName))
                                        {
                                            artifactStorageName = childCloud.ArtifactStorageName;

                                            eventLog.Info(EventLogSource.System, queuedJob.JobId, $"Artifact storage configured on cloud level: {artifactStorageName}");
                                        }
                                        else
                                        {
                                            eventLog.Info(EventLogSource.System, queuedJob.JobId, $"Artifact storage set in job config: {artifactStorageName}");
                                        }

                                        if (string.IsNullOrEmpty(artifactStorageName))
                                        {
                                            artifactStorageName = systemSettings.GetBuildEnvironmentSettings().ArtifactStorage;

                                            eventLog.Info(EventLogSource.System, queuedJob.JobId, $"Artifact storage configured on system level: {artifactStorageName}");
                                        }

                                        // As in the caching path, storage is looked up with the
                                        // job's account.
                                        var artifactStorage = await artifactStorageConfigurationService.FindStorageByName(account, artifactStorageName);

                                        if (artifactStorage != null)
                                        {
                                            cloudJob.ArtifactStorageId = artifactStorage.ArtifactStorageId;
                                            cloudJob.BuildJob.ArtifactStorageId = artifactStorage.ArtifactStorageId;
                                        }
                                        else
                                        {
                                            eventLog.Error(EventLogSource.System, queuedJob.JobId, $"Artifact storage '{artifactStorageName}' not found or access denied");

                                            error = $"Artifact storage '{artifactStorageName}' not found or access denied.";

                                            // This break exits only the foreach. The error is then
                                            // seen by the check after the branch, which ends the
                                            // while loop.
                                            break;
                                        }

                                        // update cache on job level
                                        var cacheName = queuedJob.CacheOverride;

                                        if (string.IsNullOrEmpty(cacheName))
                                        {
                                            cacheName = childCloud.BuildCacheName;

                                            eventLog.Info(EventLogSource.System, queuedJob.JobId, $"Build cache configured on cloud level: {cacheName}");
                                        }
                                        else
                                        {
                                            eventLog.Info(EventLogSource.System, queuedJob.JobId, $"Build cache set in job config: {cacheName}");
                                        }

                                        // The cache is optional here too; only a named cache that
                                        // cannot be found sets an error.
                                        if (!string.IsNullOrEmpty(cacheName))
                                        {
                                            var buildCache = await buildCacheConfigurationService.FindCacheByName(cloudAccountId, cacheName);

                                            if (buildCache != null)
                                            {
                                                cloudJob.BuildCacheId = buildCache.BuildCacheId;
                                                cloudJob.BuildJob.BuildCacheId = buildCache.BuildCacheId;
                                            }
                                            else
                                            {
                                                error = $"Build cache '{cacheName}' not found or access denied.";

                                                eventLog.Error(EventLogSource.System, queuedJob.JobId, $"Build cache '{cacheName}' not found or access denied");

                                                // Exits the foreach; the set error then ends the
                                                // while loop.
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            eventLog.Warning(EventLogSource.System, queuedJob.JobId, "Build cache is not configured for the job");
                                        }

                                        // update job status
                                        queuedJob.BuildJob.Job.Status = "starting";
                                        // Saved by the commit below, together with the new cloud
                                        // job.
                                        queuedJob.BuildJob.Job.Updated = DateTime.UtcNow;

                                        jobStatusChangedEventArgs = new BuildJobStatusChangedEventArgs
                                        {
                                            JobId = queuedJob.BuildJob.JobId,
                                            Status = queuedJob.BuildJob.Job.Status
                                        };

                                        // update build status
                                        if (queuedJob.Build.Status == "queued")
                                        {
                                            // As in the caching path, only a build still in
                                            // "queued" moves to "starting" and gets an event.
                                            queuedJob.Build.Status = "starting";
                                            queuedJob.Build.Updated = DateTime.UtcNow;

                                            buildDetailsChangedEventArgs = new BuildDetailsChangedEventArgs
                                            {
                                                BuildId = queuedJob.BuildId,
                                                Status = queuedJob.Build.Status,
                                                Finished = queuedJob.Build.Finished
                                            };
                                        }

                                        // register job
                                        buildCloudJobRepository.Add(cloudJob);

                                        // dequeue job
                                        accountQueuedJobRepository.Delete(queuedJob);
                                        // The cloud job, the dequeue and the status changes go out
                                        // in one Commit call.
                                        unitOfWork.Commit();

                                        // job assigned to cloud
                                        if (isHybridJob)
                                        {
                                            // Uses up a slot of the job's kind for the rest of the
                                            // pass.
                                            hybridJobsToRun--;
                                        }
                                        else
                                        {
                                            hostedJobsToRun--;
                                        }

                                        // project jobs
                                        if (projectRunningJobs.ContainsKey(cloudJob.ProjectId))
                                        {
                                            // Keeps the project count current for later
                                            // MaxJobsPerProject checks in this pass.
                                            projectRunningJobs[cloudJob.ProjectId]++;
                                        }
                                        else
                                        {
                                            projectRunningJobs[cloudJob.ProjectId] = 1;
                                        }

                                        // group jobs
                                        if (groupRunningJobs.ContainsKey(groupKey))
                                        {
                                            // Keeps the group count current for later
                                            // MaxJobsPerGroup checks in this pass.
                                            groupRunningJobs[groupKey]++;
                                        }
                                        else
                                        {
                                            groupRunningJobs[groupKey] = 1;
                                        }

                                        // assigned, stop iterating
                                        break;
                                    }
                                }
                            });
                        }
                        catch
                        {
                            // requeue same build again, in case there are other clouds with free spot
                            var ex = DateTime.UtcNow.AddMinutes(3);

                            // On failure, a DequeueBuildJob message for the account is added to
                            // tasks with a time three minutes ahead, held in the value named ex.
                            // The send is not awaited before the rethrow.
                            tasks.Add(queueService.SendMessageAsync(BuildManagerQueue, false,
                                null, new Dictionary<string, object>
                            {
                                {"Operation", "DequeueBuildJob" },
                                {"AccountId", accountId}
                            }, null, ex));

                            // The rethrow ends the pass for the remaining queued jobs.
                            throw;
                        }
                    }

                    // job assigned
                    if (cloudJob != null || error != null) break;

                    // check next cloud
                    counter++;
                }

                // Outcomes: cloudJob set with no error means the job is assigned. cloudJob set
                // with an error means a storage or cache lookup failed after a cloud was chosen.
                // Both null means every name was tried without finding a free slot.
                if (cloudJob != null && error == null)
                {
                    // send message to provision worker
                    tasks.Add(queueService.SendMessageAsync(BuildManagerQueue, false,
                        null, new Dictionary<string, object>
                    {
                        {"Operation", "ProvisionCloudWorker" },
                        {"WorkerId", cloudJob.WorkerId }
                    }));

                    // Provisioning uses the WorkerId generated for the cloud job; the message send
                    // sits in tasks and is not awaited.
                    eventLog.Info(EventLogSource.System, queuedJob.JobId, $"Provision worker in cloud {cloudJob.BuildCloudId}: {cloudJob.WorkerId}");

                    // Both claim paths set jobStatusChangedEventArgs before committing, so a
                    // committed job always has a payload here.
                    tasks.Add(projectEvents.BuildJobStatusChanged(queuedJob.ProjectId, jobStatusChangedEventArgs));

                    // Build events are raised only when this job moved its build out of "queued".
                    if (buildDetailsChangedEventArgs != null)
                    {
                        tasks.Add(accountEvents.BuildDetailsChanged(queuedJob.AccountId, buildDetailsChangedEventArgs));
                        tasks.Add(projectEvents.BuildDetailsChanged(queuedJob.ProjectId, buildDetailsChangedEventArgs));
                    }
                }
                else if (cloudJob == null && error == null)
                {
                    // complete the job with error
                    var cloudsString = string.Join(", ", cloudNames);

                    // cloudNames "a" and "b" give "Cannot assign job to clouds/groups 'a, b'...".
                    // The job is then failed below instead of being left queued.
                    error = $"Cannot assign job to clouds/groups '{cloudsString}'. All clouds within the group are either failing, or offline, or busy.";
                }

                // Every error path ends here: CompleteBuildJob fails the job, and its returned
                // strings join completeLog so those ids are skipped if met later in the loop. A
                // failed job never uses up a slot.
                if (error != null) // always completed by worker
                {
                    completeLog.AddRange(await CompleteBuildJob(queuedJob.BuildJob, "failed", error));
                }
            }
        }
    }
}
