/*
 * When a build worker reports that it registered, this marks the worker's job as RunningIntegrated
 * and starts it. It fills the job's client data with a cache configuration for the worker's OS,
 * and moves a build that is still starting to running. Database changes are committed inside a
 * child lifetime scope. The job start, event and message calls are collected as tasks and awaited
 * together only after that scope is disposed.
 */
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Utilities;
using Autofac;
using Autofac.Features.Indexed;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NCrontab;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public partial class BuildService : IBuildService
    {
		public async Task ReportBuildWorkerRegistrationResult(string workerId)
        {
            var tasks = new List<Task>();

            using (var scope = this.scope.BeginLifetimeScope())
            {
                var unitOfWork = scope.Resolve<IUnitOfWork>();

                var buildWorkerRepository = scope.Resolve<IBuildWorkerRepository>();

                // SingleOrDefault throws if more than one worker has this id. The included cloud,
                // image, account and job are used below without further queries.
                var buildWorker = buildWorkerRepository.GetMany(cj => cj.BuildWorkerId == workerId)
                                                       .Include(cj => cj.BuildCloud)
                                                       .Include(cj => cj.BuildWorkerImage)
                                                       .Include(cj => cj.Account)
                                                       .Include(cj => cj.Job)
                                                       .SingleOrDefault();

                if (buildWorker == null)
                    return;

                var job = buildWorker.Job;

                // Only the Running status stops here; any other status, RunningIntegrated
                // included, goes on.
                if (job.Status == BuildJobStatus.Running)
                    return;

                job.Status = BuildJobStatus.RunningIntegrated;
                job.Started = DateTimeOffset.UtcNow;
                job.Updated = DateTimeOffset.UtcNow;

                // StartJob is begun here but not awaited until the end, so it runs alongside the
                // commits and lookups below.
                tasks.Add(jobService.StartJob(job));

                tasks.Add(
                    projectEvents.BuildJobStatusChanged(buildWorker.ProjectId,
                        new BuildJobStatusChangedEventArgs
                        {
                            JobId = job.JobId,
                            OsType = buildWorker.BuildWorkerImage.OsType,
                            Status = job.Status,
                            Started = job.Started
                        }));

                // The job status is saved before the cache lookup, which resolves its own
                // IBuildService from this scope.
                unitOfWork.Commit();

                var buildService = scope.Resolve<IBuildService>();
                var cacheConfiguration = await buildService.GetCacheConfigurationForJob(job.JobId, buildWorker.Account.StorageQuota);

                // Linux images use the "linux" property and every other OS type uses "windows".
                // Single throws if ClientData has no child, or several children, with that path.
                var cacheConfigurationPropertyName = buildWorker.BuildWorkerImage.OsType == OsNames.Linux ? "linux" : "windows";
                var cacheConfigurationProperty = job.ClientData.Children().Single(cp => cp.Path == cacheConfigurationPropertyName);
                // The configuration is turned into JSON text and parsed again to get a JToken that
                // takes the matched element's place in ClientData.
                cacheConfigurationProperty.Replace(JToken.Parse(JsonConvert.SerializeObject(cacheConfiguration)));

                // The message carries ClientData after the cache replacement above, so that step
                // must come first.
                tasks.Add(
                    rdpConnectionService.SendMessageAsync(
                        new
                        {
                            Operation = "UpdateClientData",
                            JobId = job.JobId,
                            ClientData = job.ClientData
                        }));

                var build = job.BuildJob.Build;
                // The build is changed only while it is still starting; otherwise it keeps its
                // status and no build events are sent.
                if (BuildStatus.IsStarting(build.Status))
                {
                    build.Status = "running";
                    build.Started = DateTimeOffset.UtcNow;
                    build.Updated = DateTimeOffset.UtcNow;

                    LastBuildChanged(build.ProjectId);

                    var buildDetailsChangedEvetArgs = new BuildDetailsChangedEventArgs
                    {
                        BuildId = build.BuildId,
                        Status = build.Status,
                        Started = build.Started
                    };

                    tasks.Add(projectEvents.BuildDetailsChanged(buildWorker.ProjectId, buildDetailsChangedEvetArgs));
                    tasks.Add(accountEvents.BuildDetailsChanged(buildWorker.AccountId, buildDetailsChangedEvetArgs));
                }

                // This second commit saves the build changes; the job changes were already saved
                // earlier.
                unitOfWork.Commit();
            }

            // If any task fails, WhenAll waits for all of them and then rethrows.
            await Task.WhenAll(tasks.ToArray());
        }
    }	
}
