/*
 * Marks a build cloud job as started on behalf of a worker. It first loads the job by id in a
 * short-lived lifetime scope and returns early if there is none. Under a distributed lock keyed by
 * the job's account, it asks ReportBuildJobStarting whether this call moved the job out of
 * starting. Only when it did is the job attached to a new scope and passed to JobStarted, and then
 * the cloud's failure counter is reset in a separate scope.
 */
using System;
using System.Collections.Generic;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Autofac;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public partial class BuildService : IBuildService
    {
        public async Task RunWorkerJob(string jobId)
        {
            Trace.TraceInformation("BuildService.RunWorkerJob: Run Job {0}", jobId);

            // A null id throws before any scope is opened or lock is taken.
            if (jobId == null) throw new ArgumentNullException("jobId");

            BuildCloudJob cloudJob = null;
            var accountId = 0;
            using (var lifetimeScope = scope.BeginLifetimeScope())
            {
                var buildCloudRepository = lifetimeScope.Resolve<IBuildCloudJobRepository>();
                cloudJob = buildCloudRepository.Get(j => j.JobId == jobId);
                // An unknown id ends the call quietly, with no lock taken and nothing reported.
                if (cloudJob == null) return;
                accountId = cloudJob.AccountId;
            }
            var tasks = new List<Task>();
            var jobStarted = false;
            // The callback only records the outcome, so the registration below runs outside the
            // locked callback, after the whole lock call has completed.
            await cache.RunWithDistributedLockAsync(GetAccountJobsMutex(accountId),
                async () =>
                {
                    if (cloudJob != null)
                    {
                        // The worker has taken the job; only the call that moves it out of starting
                        // starts it.
                        jobStarted = await ReportBuildJobStarting(jobId);
                    }
                });

             // if the job started, register it
            if (cloudJob != null && jobStarted)
            {
                using (var lifetimeScope = scope.BeginLifetimeScope())
                {
                    // The job was loaded in an already disposed scope, so it is attached to this
                    // scope's repository before JobStarted works with it.
                    lifetimeScope.Resolve<IBuildCloudJobRepository>().Attach(cloudJob);
                    await lifetimeScope.Resolve<IBuildCloudConfigurationService>().JobStarted(cloudJob);
                }
                using (var lifetimeScope = scope.BeginLifetimeScope())
                {
                    // The reset uses its own scope and starts only after JobStarted has completed.
                    await lifetimeScope.Resolve<IBuildCloudConfigurationService>().ResetCloudFailuresCounter(cloudJob.BuildCloudId);
                }
            }

            // wait till all tasks finished
            await Task.WhenAll(tasks);
        }
    }
}
