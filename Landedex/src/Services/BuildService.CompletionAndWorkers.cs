/*
 * Finishes builds and their jobs, runs the lifecycle of cloud workers and sends build
 * notifications, handing each next step to other operations as messages on BuildManagerQueue.
 * CompleteBuild moves jobs to a final status through CompleteBuildJobInternal, saves, then queues
 * FinishBuildJobs, SendBuildNotifications and DequeueBuildJob. Stopping a running cloud job queues
 * DecommissionCloudWorker, while ProvisionCloudWorker schedules a later SwitchFailingCloudWorker
 * check that either reschedules the job and queues ProvisionCloudWorker again or queues
 * CancelTimeoutBuildJob. Async work is gathered in a shared task list and awaited together once
 * entity changes are made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using Landedex.Entities;
using Landedex.Repositories;
using Autofac;
using Landedex.Models;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace Landedex.Services
{
    public partial class BuildService : IBuildService
    {
        /// <summary>
        /// Completes one job, or the whole build on cancellation, and returns the ids of the jobs
        /// it moved to a final status. Already completed jobs pass through CompleteBuildJobInternal
        /// without change, so the loops below can run over every job.
        /// </summary>
        private async Task<IList<string>> CompleteBuild(Build build, BuildJob completedJob, string status, string message = null)
        {
            // Collects queue sends and events from this method and from CompleteBuildJobInternal
            // so they all run together at the end.
            var tasks = new List<Task>();

            var finishedJobIds = new List<string>();
            var jobs = build.Jobs.ToList();
            // Set when any job ended here was starting or running, which means a worker slot for
            // the account is freed.
            var wasRunningJob = false;

            if (completedJob != null)
            {
                // Read before CompleteBuildJobInternal overwrites the job's status with the final
                // one.
                wasRunningJob |= BuildStatus.IsStarting(completedJob.Job.Status) || BuildStatus.IsRunning(completedJob.Job.Status);

                await CompleteBuildJobInternal(tasks, finishedJobIds, completedJob, status, message);
            }

            BuildMessage buildMessage = null;
            // A cancelled status cancels every job in the build, not only the completed one.
            if (BuildStatus.IsCancelled(status))
            {
                foreach (var job in jobs)
                {
                    wasRunningJob |= BuildStatus.IsStarting(job.Job.Status) || BuildStatus.IsRunning(job.Job.Status);

                    await CompleteBuildJobInternal(tasks, finishedJobIds, job, "cancelled", "The build has been cancelled.");
                }

                if (message != null)
                {
                    buildMessage = new BuildMessage
                    {
                        Category = "information",
                        Message = message,
                        Created = DateTime.UtcNow
                    };

                    // Kept in buildMessage so an event can be raised for it once the build is
                    // complete and not deleted.
                    build.Messages.Add(buildMessage);
                }
            }
            else if (BuildStatus.IsFailed(status) && build.FastFinish && !completedJob.AllowFailure)
            {
                foreach (var job in jobs)
                {
                    wasRunningJob |= BuildStatus.IsStarting(job.Job.Status) || BuildStatus.IsRunning(job.Job.Status);

                    await CompleteBuildJobInternal(tasks, finishedJobIds, job, "cancelled", "The build with fast finish option enabled has failed.");
                }
            }

            // When every unfinished job allows cancellation, those jobs are cancelled so the build
            // can finish. For example, with job A succeeded and job B running with
            // AllowCancellation set, B becomes cancelled.
            if (!jobs.Any(j => !BuildStatus.IsCompleted(j.Job.Status) && !j.Job.AllowCancellation))
            {
                foreach (var job in jobs)
                {
                    wasRunningJob |= BuildStatus.IsStarting(job.Job.Status) || BuildStatus.IsRunning(job.Job.Status);

                    await CompleteBuildJobInternal(tasks, finishedJobIds, job, "cancelled", "Job allows cancellations.");
                }
            }

            // The build gets a final status only when all of its jobs are completed; otherwise it
            // stays in progress.
            if (jobs.All(j => BuildStatus.IsCompleted(j.Job.Status)))
            {
                build.Finished = DateTime.UtcNow;
                build.Updated = DateTime.UtcNow;

                // A cancelled build keeps the given status. Otherwise one failed job that doesn't
                // allow failure makes it failed: failed jobs A (AllowFailure) and B (not) give
                // "failed", and only A failed gives "success".
                if (BuildStatus.IsCancelled(status))
                {
                    build.Status = status;
                }
                else if (jobs.Any(j => BuildStatus.IsFailed(j.Job.Status) && !j.AllowFailure))
                {
                    build.Status = "failed";
                }
                else
                {
                    build.Status = "success";
                }
            }

            // Changes are saved before any message is queued; the queued operations carry only ids
            // and load their data again.
            Save();

            if (finishedJobIds.Count > 0)
            {
                // One message for all ended jobs, with ids joined by commas, such as "12,13".
                tasks.Add(queueService.SendMessageAsync(BuildManagerQueue, false, null, new Dictionary<string, object>
                {
                    { "Operation", "FinishBuildJobs" },
                    { "JobIds", string.Join(",", finishedJobIds) }
                }));
            }

            if (BuildStatus.IsCompleted(build.Status))
            {
                // Reports the project's last build as changed once the build has reached a final
                // status.
                LastBuildChanged(build.ProjectId);

                tasks.Add(queueService.SendMessageAsync(BuildManagerQueue, false, null, new Dictionary<string, object>
                {
                    { "Operation", "SendBuildNotifications" },
                    { "BuildId", build.BuildId }
                }));

                if (!build.IsDeleted)
                {
                    // Only set on cancellation with a message, so the event goes out only on that
                    // path.
                    if (buildMessage != null)
                    {
                        tasks.Add(projectEvents.BuildMessageAdded(build.ProjectId, new BuildMessageAddedEventArgs
                        {
                            BuildId = build.BuildId,
                            Message = ToModel(buildMessage)
                        }));
                    }
                    var eventArgs = new BuildDetailsChangedEventArgs
                    {
                        BuildId = build.BuildId,
                        Status = build.Status,
                        Finished = build.Finished
                    };
                    tasks.Add(accountEvents.BuildDetailsChanged(build.Project.AccountId, eventArgs));
                    tasks.Add(projectEvents.BuildDetailsChanged(build.ProjectId, eventArgs));
                }
            }

            // Asks the build manager to dequeue another job for the account, since a starting or
            // running job has ended.
            if (wasRunningJob)
            {
                tasks.Add(queueService.SendMessageAsync(BuildManagerQueue, false, null, new Dictionary<string, object>
                {
                    { "Operation", "DequeueBuildJob" },
                    { "AccountId", build.Project.AccountId }
                }));
            }

            await Task.WhenAll(tasks);

            return finishedJobIds;
        }

        /// <summary>
        /// Moves one job to a final status and records its side effects. Queue sends, messages and
        /// events go into the caller's task list, and the job id is added to finishedJobIds only
        /// when the job was not already completed.
        /// </summary>
        private async Task CompleteBuildJobInternal(List<Task> tasks, List<string> finishedJobIds, BuildJob job, string status, string message = null)
        {
            // A completed job is left as it is and its id is not reported.
            if (BuildStatus.IsCompleted(job.Job.Status))
            {
                eventLog.Warning(EventLogSource.BuildJob, job.JobId, "Job has already completed");
                return;
            }

            // A queued job still holds an entry in the account's job queue, which is removed so it
            // is never dequeued.
            if (job.Job.Status == "queued")
            {
                var accountQueuedJob = accountQueuedJobRepository.Get(j => j.JobId == job.JobId);
                if (accountQueuedJob != null)
                {
                    accountQueuedJobRepository.Delete(accountQueuedJob);
                    eventLog.Info(EventLogSource.BuildJob, job.JobId, "Complete queued job");
                }
            }
            else if (BuildStatus.IsStarting(job.Job.Status) || BuildStatus.IsRunning(job.Job.Status))
            {
                // A starting or running job may hold a cloud worker; the worker is destroyed by a
                // queued DecommissionCloudWorker operation, and the cloud job row is removed here.
                var cloudJob = buildCloudJobRepository.Get(j => j.JobId == job.JobId);
                if (cloudJob != null)
                {
                    tasks.Add(queueService.SendMessageAsync(BuildManagerQueue, false, null, new Dictionary<string, object>
                    {
                        { "Operation", "DecommissionCloudWorker" },
                        { "JobId", cloudJob.JobId },
                        { "BuildCloudId", cloudJob.BuildCloudId },
                        { "WorkerId", cloudJob.WorkerId },
                    }));

                    await jobService.SetJobAsFinished(job.JobId);
                    buildCloudJobRepository.Delete(cloudJob);
                    eventLog.Info(EventLogSource.BuildJob, job.JobId, $"Decommission worker in cloud {cloudJob.BuildCloudId}: {cloudJob.WorkerId}");
                }
            }

            job.Job.Status = status;
            job.Job.Finished = DateTime.UtcNow;
            job.Job.Updated = DateTime.UtcNow;

            JobMessageModel messageModel = null;
            if (message != null)
            {
                // Cancellation messages are filed as information; any other status, success
                // included, files the message as an error.
                messageModel = new JobMessageModel
                {
                    Category = BuildStatus.IsCancelled(status) ? "information" : "error",
                    Message = message,
                    Created = DateTime.UtcNow
                };

                tasks.Add(jobService.AddMessage(job.JobId, messageModel));
            }

            if (BuildStatus.IsCancelled(status))
            {
                eventLog.Warning(EventLogSource.BuildJob, job.JobId, "Job has been cancelled", message);
            }
            else if (BuildStatus.IsSuccess(status))
            {
                eventLog.Info(EventLogSource.BuildJob, job.JobId, "Job has completed");
            }
            else if (BuildStatus.IsFailed(status))
            {
                eventLog.Error(EventLogSource.BuildJob, job.JobId, "Job has failed", message);
            }

            // Events are raised only for builds that are not deleted, but the status change above
            // still applies.
            if (!job.Build.IsDeleted)
            {
                if (messageModel != null)
                {
                    tasks.Add(buildJobEvents.MessageAdded(job.JobId, new BuildJobMessageAddedEventArgs
                    {
                        JobId = job.JobId,
                        Message = messageModel
                    }));
                }
                tasks.Add(projectEvents.BuildJobStatusChanged(job.Build.ProjectId, new BuildJobStatusChangedEventArgs
                {
                    JobId = job.JobId,
                    Status = job.Job.Status,
                    Finished = job.Job.Finished
                }));
            }

            finishedJobIds.Add(job.JobId);
        }

        /// <summary>
        /// Starts the worker for the cloud job with this worker id. Before provisioning it
        /// schedules a SwitchFailingCloudWorker check, which moves the job to another cloud if it
        /// has not started by then.
        /// </summary>
        public async Task ProvisionCloudWorker(string workerId)
        {
            Trace.TraceInformation("BuildService.ProvisionCloudWorker: workerId={0}", workerId);

            var cloudJob = buildCloudJobRepository.Get(j => j.WorkerId == workerId);
            // A missing cloud job means the job has already been completed or switched, so nothing
            // is provisioned.
            if (cloudJob == null)
            {
                return;
            }

            var buildCloudConfig = buildCloudConfigurationService.GetCloudConfiguration(cloudJob.BuildCloudId);
            var cloudService = buildCloudConfigurationService.GetCloudService(buildCloudConfig);

            eventLog.Info(EventLogSource.BuildJob, cloudJob.JobId, "Provisioning worker of type '" + buildCloudConfig.CloudType + "': " + workerId);

            var imageName = cloudJob.BuildWorkerImage.Name;

            // When the target cloud lacks the job's image, the job is cancelled through the queue
            // and no worker is created.
            if (!cloudService.ImageExists(imageName))
            {
                await queueService.SendMessageAsync(BuildManagerQueue, false, null, new Dictionary<string, object>
                {
                    { "Operation", "CancelTimeoutBuildJob" },
                    { "AccountId", cloudJob.AccountId },
                    { "JobId", cloudJob.JobId },
                    { "Message", "Image '" + imageName + "' is not supported by the target cloud."}
                });
                return;
            }

            // Check delay in seconds, e.g. a JobStartTimeoutSeconds of 300 schedules the check
            // five minutes from now; null falls back to DEFAULT_JOB_START_TIMEOUT_SECONDS.
            var jobStartTimeoutSeconds = cloudJob.BuildCloud.JobStartTimeoutSeconds ?? DEFAULT_JOB_START_TIMEOUT_SECONDS;
            var cloudSwitchTime = (DateTime?)DateTime.UtcNow.AddSeconds(jobStartTimeoutSeconds);

            Trace.TraceInformation("Cloud switch timeout for cloud {0} is {1}", cloudJob.BuildCloudId, cloudJob.BuildCloud.JobStartTimeoutSeconds);
            Trace.TraceInformation("Cloud switch time for jobId={0} is {1}", cloudJob.JobId, cloudSwitchTime);

            if (cloudSwitchTime.HasValue)
            {
                eventLog.Info(EventLogSource.BuildJob, cloudJob.JobId, $"Check worker status in {jobStartTimeoutSeconds} seconds");
            }

            // Queued with a delay before provisioning starts, so the check is delivered even if
            // provisioning throws below.
            await queueService.SendMessageAsync(BuildManagerQueue, false, null, new Dictionary<string, object>
            {
                { "Operation", "SwitchFailingCloudWorker" },
                { "AccountId", cloudJob.AccountId },
                { "WorkerId", cloudJob.WorkerId }
            },
            scheduledEnqueueTimeUtc: cloudSwitchTime);

            try
            {
                // The token for this worker id is the one DecommissionCloudWorker cancels, so
                // decommissioning can stop a provisioning still in progress.
                await cloudService.ProvisionCloudWorker(cloudJob, cancellationTokenService.GetToken(workerId));
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error provisioning worker for workerId={0}, jobId={1}, buildCloudId={2}: {3}",
                    workerId,
                    cloudJob.JobId,
                    cloudJob.BuildCloudId,
                    ex.Message);
                eventLog.Error(EventLogSource.BuildJob, cloudJob.JobId, "Error provisioning worker", ex.Message);
            }
        }

        /// <summary>
        /// Destroys a cloud worker and, when scheduler caching is on, decrements the cloud's job
        /// counter for its account.
        /// </summary>
        public async Task DecommissionCloudWorker(string jobId, string workerId, int buildCloudId)
        {
            Trace.TraceInformation("BuildService.DecommissionCloudWorker: jobId={0}, workerId={1}, buildCloudId={2}", jobId, workerId, buildCloudId);

            eventLog.Info(EventLogSource.BuildJob, jobId, "Decommissioning worker: " + workerId);

            // Cancelled first so a provisioning for this worker that is still running stops.
            cancellationTokenService.CancelToken(workerId);

            var buildCloudConfig = buildCloudConfigurationService.GetCloudConfiguration(buildCloudId);
            // Without a cloud configuration no cloud call is made, but the counter is still
            // decremented.
            if (buildCloudConfig != null)
            {
                var cloudService = buildCloudConfigurationService.GetCloudService(buildCloudConfig);
                cloudService.DecommissionCloudWorker(workerId, jobId, buildCloudConfig);
            }

            var systemSettings = this.systemSettings.GetGeneralSettings();

            if (systemSettings.EnableJobsSchedulerCaching)
            {
                int? cloudAccountId = 0;

                // The cloud's account is read through a service from a new lifetime scope.
                using (var scope = this.scope.BeginLifetimeScope())
                {
                    var buildCloudConfigService = scope.Resolve<IBuildCloudConfigurationService>();
                    var cloud = buildCloudConfigService.GetCloudById(buildCloudId);
                    cloudAccountId = cloud.AccountId;
                }

                try
                {
                    // The decrement runs under the account's clouds mutex so concurrent changes to
                    // that account's counters are serialized.
                    await cache.RunWithDistributedLockAsync(buildCloudConfigurationService.GetAccountCloudsMutex(cloudAccountId.Value),
                    async () => await buildCloudConfigurationService.DecrementBuildJobsCounter(cloudAccountId.Value, buildCloudId));
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error decrementing workers count on accountId={0}, cloudId={1}: {2}", cloudAccountId, buildCloudId, ex.Message);

                    using (this.scope.BeginLifetimeScope())
                    {
                        // After a failed decrement the cached counters may be wrong, so the
                        // account's clouds cache is invalidated before the error is rethrown.
                        await buildCloudConfigurationService.InvalidateAccountCloudsCache(cloudAccountId.Value);
                    }

                    throw;
                }
            }
        }

        /// <summary>
        /// Runs when a worker has not started its job in time, either from the delayed message
        /// queued in ProvisionCloudWorker or from ReScheduleJob. Under the account's jobs mutex it
        /// reschedules the job to another cloud and replaces the worker, or cancels the job when no
        /// cloud accepts it.
        /// </summary>
        public async Task SwitchFailingCloudWorker(int accountId, string workerId)
        {
            Trace.TraceInformation("BuildService.SwitchFailingCloudWorker: accountId={0}, workerId={1}", accountId, workerId);

            // Holds the cancel message queued inside the lock; it is awaited in the finally block
            // after the lock work ends.
            var tasks = new List<Task>();

            try
            {
                await cache.RunWithDistributedLockAsync(GetAccountJobsMutex(accountId), async () =>
                {
                    // Loaded in its own short scope, so RescheduleBuildJob can replace it in
                    // another one.
                    BuildCloudJob cloudJob;
                    using (var innerScope = scope.BeginLifetimeScope())
                    {
                        cloudJob = innerScope.Resolve<IBuildCloudJobRepository>().GetMany(j => j.WorkerId == workerId)
                            .Include(j => j.Account).Include(j => j.BuildJob).ThenInclude(bj => bj.Job).FirstOrDefault();
                    }

                    if (cloudJob == null)
                    {
                        Trace.TraceWarning("Ignoring switching cloud, cloudJob for workerId={0} does not exist", workerId);
                        return;
                    }

                    // A worker id carried by a message for another account is ignored.
                    if (cloudJob.AccountId != accountId)
                    {
                        Trace.TraceWarning("Ignoring switching cloud, cloudJob does not belong to accountId={0} but to accountId={1})", accountId, cloudJob.AccountId);
                        return;
                    }

                    // A job that is no longer starting has been taken by its worker or has
                    // completed, so this scheduled check is stale.
                    if (!BuildStatus.IsStarting(cloudJob.BuildJob.Job.Status))
                    {
                        Trace.TraceWarning("Ignoring switching cloud, cloudJob had reset");
                        return;
                    }

                    // The job is rescheduled within its cloud or group until the cloud's start
                    // attempts are used up, and then to the cloud's fallback clouds or groups.
                    var cloud = buildCloudConfigurationService.GetCloudById(cloudJob.BuildCloudId);
                    // For example, with JobStartAttempts of 3 the first two failures retry within
                    // CloudOrGroupName, and the third sets attemptsUsed, moves to the fallback
                    // names and resets the count to 0. A null JobStartAttempts counts as 1, so the
                    // first failure already goes to the fallbacks.
                    var attemptsUsed = ++cloudJob.FailedStartsCount >= (cloud.JobStartAttempts ?? 1);
                    var cloudNames = (attemptsUsed ? cloud.JobStartFailureFallbackCloudName : cloudJob.CloudOrGroupName).SplitList().ToList();
                    if (attemptsUsed)
                    {
                        cloudJob.FailedStartsCount = 0;
                    }

                    (BuildCloudJob CloudJob, string Error) nextCloud = (null, null);
                    // Tries each name in order and stops at the first that returns a cloud job or
                    // an error.
                    for (var i = 0; i < cloudNames.Count && nextCloud.CloudJob == null && nextCloud.Error == null; i++)
                    {
                        nextCloud = await RescheduleBuildJob(cloudJob, cloudNames[i], cloud.AccountId, cloudJob.Account.BuildTimeoutMinutes, cloudNames);
                    }

                    // No cloud job or an error means the job can't run anywhere, so it is
                    // cancelled with a timeout through the queue.
                    if (nextCloud.CloudJob == null || nextCloud.Error != null)
                    {
                        tasks.Add(queueService.SendMessageAsync(BuildManagerQueue, false, null, new Dictionary<string, object>
                        {
                            { "Operation", "CancelTimeoutBuildJob" },
                            { "AccountId", cloudJob.AccountId },
                            { "JobId", cloudJob.JobId },
                            { "Message", "Execution cloud is not available."}
                        }));

                        eventLog.Error(EventLogSource.BuildCloud, cloudJob.JobId, "No more clouds to switch job to", nextCloud.Error);

                        Trace.TraceWarning("No clouds to switch for accountId={0}, workerId={1}", accountId, workerId);

                        return;
                    }

                    var buildCloudConfig = buildCloudConfigurationService.GetCloudConfiguration(cloudJob.BuildCloudId);
                    var cloudService = buildCloudConfigurationService.GetCloudService(buildCloudConfig);

                    var switchCloudMessage = $"Switching job {cloudJob.JobId} from '{buildCloudConfig.CloudType}/{cloudJob.BuildCloudId}' to '{nextCloud.CloudJob.CloudOrGroupName}/{nextCloud.CloudJob.BuildCloudId}'";

                    eventLog.Warning(EventLogSource.BuildCloud, cloudJob.JobId, switchCloudMessage);

                    Trace.TraceInformation($"BuildService.SwitchFailingCloudWorker: accountId={accountId}, workerId={workerId}, message='{switchCloudMessage}'");

                    try
                    {
                        // RescheduleBuildJob has replaced the cloud job; the old worker is destroyed
                        // and a worker is provisioned for the new one.
                        cloudService.DecommissionCloudWorker(cloudJob.WorkerId, cloudJob.JobId, buildCloudConfig);

                        // The counter of the cloud being left is decremented under the account's
                        // clouds mutex, as in DecommissionCloudWorker.
                        if (systemSettings.GetGeneralSettings().EnableJobsSchedulerCaching)
                        {
                            await cache.RunWithDistributedLockAsync(buildCloudConfigurationService.GetAccountCloudsMutex(accountId), async () =>
                            {
                                await buildCloudConfigurationService.DecrementBuildJobsCounter(accountId, cloudJob.BuildCloudId);
                            });
                        }

                        // Provisioning the new worker schedules its own switch check, so a job can
                        // keep moving across clouds until no cloud accepts it.
                        await queueService.SendMessageAsync(BuildManagerQueue, false, null, new Dictionary<string, object>
                        {
                            { "Operation", "ProvisionCloudWorker" },
                            { "WorkerId", nextCloud.CloudJob.WorkerId }
                        });
                    }
                    catch (Exception ex)
                    {
                        // A throw from any step in this block skips the later ones and is only
                        // traced, not rethrown.
                        Trace.TraceError("Error decommissioning worker {0} in cloud {1} of type {2}: {3}", cloudJob.WorkerId, cloudJob.BuildCloudId, buildCloudConfig.CloudType, ex.Message);
                    }
                });
            }
            finally
            {
                await Task.WhenAll(tasks);
            }
        }

        /// <summary>
        /// Starts the cloud switch at once for a job of the given account, instead of waiting for
        /// the scheduled check. SwitchFailingCloudWorker still acts only while the job is starting.
        /// </summary>
        public async Task ReScheduleJob(int accountId, string jobId)
        {
            var cloudJob = buildCloudJobRepository.Get(j => j.JobId == jobId);

            // The job's cloud must belong to the given account; otherwise nothing is queued.
            if (cloudJob == null || cloudJob.BuildCloud.AccountId != accountId)
            {
                return;
            }

            await queueService.SendMessageAsync(BuildManagerQueue, false, null, new Dictionary<string, object>
            {
                { "Operation", "SwitchFailingCloudWorker" },
                { "AccountId", accountId },
                { "WorkerId", cloudJob.WorkerId }
            });
        }

        /// <summary>
        /// Finishes a job's log and its build job record, masking the values of encrypted
        /// environment variables in the log first. Errors from finishing are traced and rethrown so
        /// the caller sees the failure.
        /// </summary>
        public async Task FinishBuildJob(string jobId)
        {
            Trace.TraceInformation("BuildService.FinishBuildJob: Finishing job '{0}'", jobId);
            var job = buildJobService.GetJob(jobId);
            if (job != null)
            {
                try
                {
                    Trace.TraceInformation("BuildService.FinishBuildJob: Job '{0}' found - finishing", jobId);
                    Action<StringBuilder> preprocessLog = null;
                    try
                    {
                        var buildJobConfig = await buildJobService.GetBuildJobConfiguration(job, false);
                        // pre-process log for better security when secret values appear in build log
                        if (buildJobConfig.EnvironmentVariables.Any(v => v.Value != null && v.Value.IsEncrypted && v.Value.Value != null && v.Value.Value.Length > 3))
                        {
                            preprocessLog = sb =>
                            {
                                foreach (var v in buildJobConfig.EnvironmentVariables.Where(v => v.Value != null && v.Value.IsEncrypted && v.Value.Value != null && v.Value.Value.Length > 3))
                                {
                                    sb.Replace(v.Value.Value, "*****");
                                }
                            };
                        }
                    }
                    catch (Exception ex)
                    {
                        // If the configuration can't be read, preprocessLog stays null and the log
                        // is finished without masking.
                        Trace.TraceWarning("Error pre-processing build log {0}: {1}", jobId, ex.ToString());
                    }
                    // The job's log is finished first, with the masking applied, and then the
                    // build job record.
                    await jobService.FinishJob(job.Job, preprocessLog);
                    await buildJobService.FinishJob(job);
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Error finishing build job: {0}", ex.ToString());
                    throw;
                }
            }
            else
            {
                Trace.TraceInformation("BuildService.FinishBuildJob: Job '{0}' not found", jobId);
            }
        }

        /// <summary>
        /// Cancelled builds send no notifications, but the repository commit status is still set
        /// for them.
        /// </summary>
        public async Task SendBuildNotifications(int buildId)
        {
            Trace.TraceInformation("Send build notifications: {0}", buildId);
            var build = GetBuild(buildId);
            if (build == null) return;

            if (!BuildStatus.IsCancelled(build.Status))
            {
                await SendBuildNotifications(build);
            }

            await SetRepositoryCommitStatus(build, null, null);
        }

        /// <summary>
        /// Sends notification emails to account users, then runs the custom notifications from the
        /// first job's configuration. A build counts as successful unless its status is exactly
        /// "failed".
        /// </summary>
        private async Task SendBuildNotifications(Build build)
        {
            var toEmails = new List<string>();

            var account = build.Project.Account;

            var successfulBuild = build.Status != "failed";

            var notificationData = await GetBuildNotificationData(account, build);

            // check if we need to notify only when build status changed
            var buildStatusChanged = true;
            var previousBuild = GetPreviousBuild(build);
            if (previousBuild != null)
            {
                var prevBuildSuccessful = previousBuild.Status != "failed";
                buildStatusChanged = successfulBuild != prevBuildSuccessful;
            }

            try
            {
                foreach (var accountUser in build.Project.Account.Users)
                {
                    var accountUserUser = accountUser.User;
                    IHaveNotificationSettings settings = accountUser;
                    // When the account user has no SuccessfulBuildNotification set, the user's own
                    // settings are used for both success and failure.
                    if (accountUser.SuccessfulBuildNotification == null)
                    {
                        settings = accountUserUser;
                    }
                    // Users without View access on the project receive no email.
                    if (!securityContext.IsAccessRightAllowed(accountUser, build.Project.AccessRights, "View")) continue;
                    if (successfulBuild && ShouldBeAddedToNotification(settings.SuccessfulBuildNotification, accountUserUser, build.AuthorName, build.AuthorEmail)
                        || !successfulBuild && ShouldBeAddedToNotification(settings.FailedBuildNotification, accountUserUser, build.AuthorName, build.AuthorEmail))
                    {
                        // only notify if build status changed
                        if (settings.NotifyWhenBuildStatusChangedOnly && !buildStatusChanged) continue;
                        toEmails.Add(accountUserUser.Email);
                    }
                }

                var emailSettings = systemSettings.GetEmailSettings();

                // All sends share one try block, so one failed send skips the remaining addresses
                // and is only traced.
                foreach (var toEmail in toEmails)
                {
                    await emailService.SendEmail(toEmail, null, "ProjectBuildCompleted", notificationData, null, emailSettings.NoReplyNotificationsEmail, emailSettings.NoReplyNotificationsName);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error sending build email notification (buildId={0}): {1}", build.BuildId, ex.Message);
            }


            Trace.TraceInformation("Send build custom notifications: {0}", build.BuildId);

            // Custom notifications are read from the first job's configuration, so a build with no
            // jobs sends none.
            var firstJob = build.Jobs.FirstOrDefault();
            if (firstJob == null)
            {
                Trace.TraceWarning("Notifications are not sent. Build has no jobs: {0}", build.BuildId);
                return;
            }

            var buildJobConfig = await buildJobService.GetBuildJobConfiguration(firstJob, false);

            if (buildJobConfig.Notifications != null)
            {
                foreach (var notification in buildJobConfig.Notifications)
                {
                    // Providers are resolved by the key named in the configuration; an unknown one
                    // throws and stops the remaining notifications.
                    var provider = scope.ResolveOptionalKeyed<IBuildNotificationService>(notification.Provider);
                    if (provider == null)
                    {
                        throw new InvalidOperationException("Unknown notification provider: " + notification.Provider);
                    }

                    // Any one matching flag is enough; for example, a previous failed build and a
                    // successful one now send with OnBuildStatusChanged even if OnBuildSuccess is
                    // off.
                    if (notification.Settings.OnBuildSuccess && successfulBuild
                        || notification.Settings.OnBuildFailure && !successfulBuild
                        || notification.Settings.OnBuildStatusChanged && buildStatusChanged)
                    {
                        Exception exception = null;
                        try
                        {
                            await provider.SendNotification(account, notification.Settings, notificationData);
                        }
                        catch (Exception ex)
                        {
                            exception = ex;
                        }

                        // A provider error is saved as a build message and announced, and the loop
                        // goes on to the next notification.
                        if (exception != null)
                        {
                            var message = new BuildMessage
                            {
                                Category = "error",
                                Message = string.Format("Error sending {0} notification: {1}", notification.Provider, exception.Message),
                            };
                            build.Messages.Add(message);
                            Save();

                            await projectEvents.BuildMessageAdded(build.ProjectId, new BuildMessageAddedEventArgs
                            {
                                BuildId = build.BuildId,
                                Message = ToModel(message)
                            });
                        }

                        exception = null;
                    }
                }
            }
        }
    }
}
