/*
 * Handles reports about a build job's resource use. Each public method first loads the cloud job
 * by job id and ignores the report unless that job's build cloud belongs to the given account. A
 * quota report is stored in a cache hash and adds one to a per-account incident counter. Depending
 * on the build quota system settings, it can then queue a cancel request for the job and block a
 * free or trial account once its incident count reaches a configured threshold. A performance
 * counter report is copied onto the build job and committed through the unit of work.
 */
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public class BuildJobQuotasService : IBuildJobQuotasService
    {
        /// <summary>
        /// Name of the cache hash that holds the latest reported quotas per job; its field names
        /// are built in QuotasExceeded.
        /// </summary>
        public const string BUILD_JOBS_EXCEEDED_QUOTAS_CACHE_KEY = "build-jobs-exceeded-quotas";
        /// <summary>
        /// Name of the cache hash that counts quota incidents per account, using fields of the form
        /// "account-{AccountId}".
        /// </summary>
        public const string ACCOUNT_BUILD_JOBS_EXCEEDED_QUOTAS_CACHE_KEY = "account-build-jobs-exceeded-quotas";

        private IApplicationSettings appSettings;
        private IBuildJobService buildJobService;
        private IBuildCloudJobRepository buildCloudJobRepository;
        private ISystemSettingsService systemSettings;
        private ICacheService cache;
        private IQueueingService queueService;
        private IUnitOfWork unitOfWork;

        public BuildJobQuotasService(
            IApplicationSettings appSettings,
            IBuildJobService buildJobService,
            IBuildCloudJobRepository buildCloudJobRepository,
            ISystemSettingsService systemSettings,
            ICacheService cache,
            IQueueingService queueService,
            IUnitOfWork unitOfWork)
        {
            this.appSettings = appSettings;
            this.buildJobService = buildJobService;
            this.buildCloudJobRepository = buildCloudJobRepository;
            this.systemSettings = systemSettings;
            this.cache = cache;
            this.queueService = queueService;
            this.unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Records the quota report, then optionally cancels the job and blocks the account; the
        /// cancel and the block are decided independently.
        /// </summary>
        public async Task QuotasExceeded(int accountId, string jobId, HostAgentJobQuotas quotas)
        {
            var cloudJob = this.buildCloudJobRepository.Get(j => j.JobId == jobId);

            // Unknown job ids and jobs owned by another account end the call quietly, so no cache,
            // queue or database change happens for them.
            if (cloudJob == null || cloudJob.BuildCloud.AccountId != accountId)
            {
                return;
            }

            var buildQuotaSettings = this.systemSettings.GetBuildQuotasSettings();

            var job = cloudJob.BuildJob;
            // For example, account "acme", slug "web", version "1.0.5" and job "j1" give the field
            // "acme-web-1.0.5-j1", so repeat reports for one job reuse one field.
            var key = $"{job.Build.Project.Account.Name}-{job.Build.Project.Slug}-{job.Build.Version}-{jobId}";
            await this.cache.HashAddAsync(BUILD_JOBS_EXCEEDED_QUOTAS_CACHE_KEY, key, quotas);

            var accountKey = $"account-{job.Build.Project.AccountId}";
            // The returned running total counts every report for the account, not distinct jobs,
            // and is what the blocking threshold below compares against.
            var incidents = await this.cache.HashIncrementAsync(ACCOUNT_BUILD_JOBS_EXCEEDED_QUOTAS_CACHE_KEY, accountKey, 1);

            if (buildQuotaSettings.TerminateExceedingBuilds)
            {
                Trace.TraceInformation("Terminate job exceeded quotas: {0}", jobId);

                // The message is handled by whatever consumes the build manager queue, keyed by
                // its "Operation" value.
                var message = new System.Collections.Generic.Dictionary<string, object>
                {
                    { "Operation", "CancelTimeoutBuildJob" },
                    { "AccountId", job.Build.Project.AccountId },
                    { "JobId", jobId },
                    { "Message", $"Build exceeded allowed resource quotas. Fix your build to consume less resources or contact LandeDex support to request quotas increase." }
                };

                var queue = this.appSettings.GetSetting("Messaging.BuildManagerQueueName");
                await this.queueService.SendMessageAsync(queue, false, null, message);
            }

            var account = job.Build.Project.Account;
            // A missing or non-positive threshold turns blocking off. With a threshold of 3, the
            // third report for an account blocks it if its plan id is "free" or its plan status is
            // "trial", compared ignoring case.
            if (buildQuotaSettings.BlockFreeAccountAfterIncidentsNumber.HasValue)
            {
                if (buildQuotaSettings.BlockFreeAccountAfterIncidentsNumber.Value > 0)
                {
                    if (incidents >= buildQuotaSettings.BlockFreeAccountAfterIncidentsNumber.Value)
                    {
                        if (account.PlanId.Equals("free", StringComparison.OrdinalIgnoreCase) || account.PlanStatus.Equals("trial", StringComparison.OrdinalIgnoreCase))
                        {
                            account.Blocked = true;
                            account.Notes = "Account is blocked because of build quotas exceeded.";
                            // Saves the Blocked flag and note on the account entity loaded through
                            // the cloud job.
                            this.unitOfWork.Commit();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same account ownership check as QuotasExceeded and stores the reported counters
        /// on the build job.
        /// </summary>
        public void AddBuildJobPerformanceCounters(int accountId, string jobId, BuildJobPerformanceCounterModel pc)
        {
            var cloudJob = this.buildCloudJobRepository.Get(j => j.JobId == jobId);

            if (cloudJob == null || cloudJob.BuildCloud.AccountId != accountId)
            {
                return;
            }

            // Any counters already on the job are replaced by this new object, with each field
            // copied straight from the model.
            cloudJob.BuildJob.PerformanceCounters = new BuildJobPerformanceCounter()
            {
                NetworkSentBytesTotal = pc.NetworkSentBytesTotal,
                NetworkReceivedBytesTotal = pc.NetworkReceivedBytesTotal,
                NetworkSentBytesSecAvg = pc.NetworkSentBytesSecAvg,
                NetworkSentBytesSecMax = pc.NetworkSentBytesSecMax,
                NetworkReceivedBytesSecAvg = pc.NetworkReceivedBytesSecAvg,
                NetworkReceivedBytesSecMax = pc.NetworkReceivedBytesSecMax,
                CpuGuestRuntimeAvg = pc.CpuGuestRuntimeAvg,
                MemoryGuestVisibleMbytesAvg = pc.MemoryGuestVisibleMbytesAvg,
                MemoryGuestVisibleMbytesMax = pc.MemoryGuestVisibleMbytesMax,
                MemoryPressureAvg = pc.MemoryPressureAvg,
                MemoryPressureMax = pc.MemoryPressureMax,
                DiskSizeBytesTotal = pc.DiskSizeBytesTotal,
                DiskWriteBytesTotal = pc.DiskWriteBytesTotal,
                DiskReadBytesTotal = pc.DiskReadBytesTotal,
                DiskWriteBytesSecAvg = pc.DiskWriteBytesSecAvg,
                DiskWriteBytesSecMax = pc.DiskWriteBytesSecMax,
                DiskReadBytesSecAvg = pc.DiskReadBytesSecAvg,
                DiskReadBytesSecMax = pc.DiskReadBytesSecMax,
                DiskWriteIopsAvg = pc.DiskWriteIopsAvg,
                DiskWriteIopsMax = pc.DiskWriteIopsMax,
                DiskReadIopsAvg = pc.DiskReadIopsAvg,
                DiskReadIopsMax = pc.DiskReadIopsMax
            };

            // Persists the new counters; nothing is saved when the ownership check returned early.
            this.unitOfWork.Commit();
        }
    }
}
