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
        /// <summary>
        /// Starts a queued cloud job by job id. Returns quietly when no job matches, and throws on
        /// a null id.
        /// </summary>
        public async Task RunWorkerJob(string jobId)
        {
            Trace.TraceInformation("BuildService.RunWorkerJob: Run Job {0}", jobId);

            if (jobId == null) throw new ArgumentNullException("jobId");

            BuildCloudJob cloudJob = null;
            var accountId = 0;
            // The job is loaded in its own short scope and used later, outside that scope. That is
            // why it is attached again before the start is recorded.
            using (var lifetimeScope = scope.BeginLifetimeScope())
            {
                var buildCloudRepository = lifetimeScope.Resolve<IBuildCloudJobRepository>();
                cloudJob = buildCloudRepository.Get(j => j.JobId == jobId);
                if (cloudJob == null) return;
                accountId = cloudJob.AccountId;
            }
            var tasks = new List<Task>();
            var jobStarted = false;
            // The account-wide lock means two jobs of one account never request execution at the
            // same time.
            await cache.RunWithDistributedLockAsync(GetAccountJobsMutex(accountId),
                async () =>
                {
                    if (cloudJob != null)
                    {
                        // Every coordinator is asked, and the job counts as started if any one of
                        // them set a worker id on it.
                        tasks.Add(webExecutionCoordinator.RequestBuildExecution(cloudJob));
                        tasks.Add(processExecutionCoordinator.RequestBuildExecution(cloudJob));

                        SpotInstanceBuildWorkerRequest spotRequest;
                        // A spot instance is requested only for spot-mode jobs that are not
                        // fallbacks.
                        if (!cloudJob.IsFallback && cloudJob.ExecutionMode == BuildCloudJobExecutionMode.SpotInstance)
                        {
                            spotRequest = new SpotInstanceBuildWorkerRequest(new BuildConfigurationModel(cloudJob.Configuration), cloudJob.WorkerSize, "build");
                            tasks.Add(spotInstanceExecutionCoordinator.RequestBuildExecution(cloudJob, spotRequest));
                        }

                        // This wait stays inside the lock, so the worker ids are read only after
                        // every request has finished.
                        await Task.WhenAll(tasks);

                        // actually started
                        jobStarted = cloudJob.BuildWorkerId != null || cloudJob.WorkerHostSlotId != null || cloudJob.ProcessWorkerJobId != null;
                    }
                });

             // if the job started, register it
            if (cloudJob != null && jobStarted)
            {
                using (var lifetimeScope = scope.BeginLifetimeScope())
                {
                    lifetimeScope.Resolve<IBuildCloudJobRepository>().Attach(cloudJob);
                    await lifetimeScope.Resolve<IBuildCloudConfigurationService>().JobStarted(cloudJob);
                }
                using (var lifetimeScope = scope.BeginLifetimeScope())
                {
                    // The failure counter is reset in a fresh scope, after the start has been
                    // recorded.
                    await lifetimeScope.Resolve<IBuildCloudConfigurationService>().ResetCloudFailuresCounter(cloudJob.BuildCloudId);
                }
            }

            // wait till all tasks finished
            await Task.WhenAll(tasks);
        }
    }
}
