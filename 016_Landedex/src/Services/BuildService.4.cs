using Landedex.Contracts;
using Landedex.ContractsEnumGeneration;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Services.Extensions;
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
        public async Task ReportBuildJobStarting(string jobId)
        {
            var tasks = new List<Task>();
			bool jobStarted = false;

			using (var scope = this.scope.BeginLifetimeScope())
			{
				var unitOfWork = scope.Resolve<IUnitOfWork>();

				var cloudJob =
					scope.Resolve<IBuildCloudJobRepository>()
						.GetMany(cj => cj.JobId == jobId)
						.Include(cj => cj.BuildJob)
						.ThenInclude(bj => bj.Job)
						.Include(cj => cj.BuildCloud)
						.Include(cj => cj.Account)
						.Include(cj => cj.Project)
						.Include(cj => cj.Build)
						.FirstOrDefault();

				// A job that is unknown or no longer starting ends the call with no changes and no
				// messages, so a repeated start report is ignored.
				if (cloudJob == null || !BuildStatus.IsStarting(cloudJob.BuildJob.Job.Status))
					return;

				var buildJob = cloudJob.BuildJob;
				buildJob.Job.Status = "running";
				buildJob.Job.Started = DateTime.UtcNow;
				buildJob.Job.Updated = DateTimeOffset.UtcNow;

				// The plan limit applies unless the project sets its own timeout and the account
				// is admin, runs on its own cloud with custom environments allowed, or picks a
				// shorter time. Plan 60 and project 30 gives 30; project 90 on a shared cloud
				// stays 60; project 2 becomes 5.
				int buildExecutionMaximumTimeMinutes = cloudJob.Account.BuildTimeoutMinutes;
				if (cloudJob.Project.BuildTimeout != null
					&& (cloudJob.Account.IsAdmin || (cloudJob.Account.AllowCustomBuildEnvironment && cloudJob.BuildCloud.AccountId == cloudJob.AccountId) || buildExecutionMaximumTimeMinutes > cloudJob.Project.BuildTimeout))
				{
					// A project timeout is never allowed below 5 minutes.
					buildExecutionMaximumTimeMinutes = cloudJob.Project.BuildTimeout >= 5 ? cloudJob.Project.BuildTimeout.Value : 5;
				}

				var buildCancelMessage = new Dictionary<string, object>
				{
					{ "Operation", "CancelTimeoutBuildJob" },
					{ "AccountId", cloudJob.AccountId },
					{ "JobId", jobId },
					{ "Message", $"Build execution time has reached the maximum allowed time for your plan ({buildExecutionMaximumTimeMinutes} minutes)." }
				};

				// The cancel message is scheduled for the deadline, so it only acts when it
				// arrives after the limit has passed.
				tasks.Add(
					queueService.SendMessageAsync(
						BuildManagerQueue, false, null, buildCancelMessage,
						null, DateTime.UtcNow.AddMinutes(buildExecutionMaximumTimeMinutes)));

				tasks.Add(jobService.StartJob(buildJob.Job));

				tasks.Add(
					projectEvents.BuildJobStatusChanged(cloudJob.ProjectId,
						new BuildJobStatusChangedEventArgs
						{
							JobId = buildJob.JobId,
							OsType = buildJob.BuildWorkerImage.OsType,
							Status = buildJob.Job.Status,
							Started = buildJob.Job.Started
						}));

				var build = cloudJob.Build;
				// Only the first job to start moves the build to running; later jobs find it
				// already running and leave it alone.
				if (BuildStatus.IsStarting(build.Status))
				{
					build.Status = "running";
					build.Started = DateTimeOffset.UtcNow;
					build.Updated = DateTimeOffset.UtcNow;

					LastBuildChanged(build.ProjectId);

					var buildJobDetailsChangedEventArgs = new BuildDetailsChangedEventArgs
					{
						BuildId = build.BuildId,
						Status = build.Status,
						Started = build.Started
					};

					tasks.Add(projectEvents.BuildDetailsChanged(cloudJob.ProjectId, buildJobDetailsChangedEventArgs));
					tasks.Add(accountEvents.BuildDetailsChanged(cloudJob.AccountId, buildJobDetailsChangedEventArgs));
				}

				unitOfWork.Commit();
				jobStarted = true;
			}

			// The queue, job and event calls start inside the scope and are awaited together once
			// the scope has ended.
			await Task.WhenAll(tasks.ToArray());

			// This stays false on the early return or if the commit throws, so the check is only
			// queued after this call saved the job as running.
			if (jobStarted)
			{
				var enquedMessageId = new Dictionary<string, object>
					{
						{ "Operation", "CheckEnqueuedMessageId" },
						{ "Type", QueueMessageType.BuildCloudStatusChanged },
						{ "Identifier", jobId }
					};

                await queueService.SendMessageAsync(BuildManagerQueue, body: null, enquedMessageId);
			}
		}
		public async Task ReportBuildWorkerRegistrationResult(string workerId)
        {
            var tasks = new List<Task>();

            using (var scope = this.scope.BeginLifetimeScope())
            {
                var unitOfWork = scope.Resolve<IUnitOfWork>();

                var buildWorkerRepository = scope.Resolve<IBuildWorkerRepository>();

                var buildWorker = buildWorkerRepository.GetMany(cj => cj.BuildWorkerId == workerId)
                                                       .Include(cj => cj.BuildCloud)
                                                       .Include(cj => cj.BuildWorkerImage)
                                                       .Include(cj => cj.Account)
                                                       .Include(cj => cj.Job)
                                                       .SingleOrDefault();

                if (buildWorker == null)
                    return;

                var job = buildWorker.Job;

                // A job that is already running is left as it is rather than being set to the
                // integrated status.
                if (job.Status == BuildJobStatus.Running)
                    return;

                job.Status = BuildJobStatus.RunningIntegrated;
                job.Started = DateTimeOffset.UtcNow;
                job.Updated = DateTimeOffset.UtcNow;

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

                unitOfWork.Commit();

                var buildService = scope.Resolve<IBuildService>();
                var cacheConfiguration = await buildService.GetCacheConfigurationForJob(job.JobId, buildWorker.Account.StorageQuota);

                // Windows is used for every OS except Linux.
                var cacheConfigurationPropertyName = buildWorker.BuildWorkerImage.OsType == OsNames.Linux ? "linux" : "windows";
                // This throws unless the client data has exactly one child at that path.
                var cacheConfigurationProperty = job.ClientData.Children().Single(cp => cp.Path == cacheConfigurationPropertyName);
                // The configuration is serialized and parsed so it can replace the existing JSON
                // node in place.
                cacheConfigurationProperty.Replace(JToken.Parse(JsonConvert.SerializeObject(cacheConfiguration)));

                tasks.Add(
                    rdpConnectionService.SendMessageAsync(
                        new
                        {
                            Operation = "UpdateClientData",
                            JobId = job.JobId,
                            ClientData = job.ClientData
                        }));

                var build = job.BuildJob.Build;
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
            }

            await Task.WhenAll(tasks.ToArray());
        }
    }	
}
