/*
 * Soft-deletes a deployment and stops its work. The deleted flag is committed first. A queued
 * deployment and each of its jobs are then marked cancelled and committed again. A deployment that
 * is neither completed nor cancelling instead gets a CancelDeploymentInternal message on the build
 * manager queue. Completed or cancelling deployments only receive the flag.
 */
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public class DeploymentDeletionService : IDeploymentDeletionService
    {
        private IUnitOfWork unitOfWork;
        private IQueueingService queueService;
        private IApplicationSettings appSettings;

        public DeploymentDeletionService(IQueueingService queueService, IUnitOfWork unitOfWork, IApplicationSettings appSettings)
        {
            this.queueService = queueService;
            this.unitOfWork = unitOfWork;
            this.appSettings = appSettings;
        }

        public async Task DeleteDeployment(Deployment deployment)
        {
            Trace.TraceInformation("[Delete deployment {0}] Started.", deployment.DeploymentId);

            // Because the flag is committed before any cancellation, a repeat call stops here,
            // even if an earlier call failed while sending the cancel message.
            if (deployment.IsDeleted)
            {
                Trace.TraceInformation("[Delete deployment {0}] Deployment has been deleted already.", deployment.DeploymentId);
                return;
            }

            deployment.IsDeleted = true;
            Save();

            // No worker holds a queued deployment yet, so it is cancelled directly in the store
            // and no message is sent.
            if (BuildStatus.IsQueued(deployment.Status))
            {
                Trace.TraceInformation("[Delete deployment {0}] cancel queued deployment.", deployment.DeploymentId);
                foreach (var job in deployment.Jobs)
                {
                    // Each job reads the clock separately, and Updated copies that job's Finished,
                    // so the two match per job.
                    job.Job.Status = "cancelled";
                    job.Job.Finished = DateTime.UtcNow;
                    job.Job.Updated = job.Job.Finished;
                }
                deployment.Status = "cancelled";
                deployment.Finished = DateTime.UtcNow;
                deployment.Updated = deployment.Finished;
                Save();
            }
            else if (!BuildStatus.IsCompleted(deployment.Status) && !BuildStatus.IsCancelling(deployment.Status))
            {
                Trace.TraceInformation("[Delete deployment {0}] cancel running deployment.", deployment.DeploymentId);
                var buildManagerQueue = appSettings.GetSetting("Messaging.BuildManagerQueueName");
                // The queue name comes from the setting Messaging.BuildManagerQueueName, and the
                // dictionary carries the operation name and the deployment id.
                await queueService.SendMessageAsync(buildManagerQueue, false, null, new Dictionary<string, object>()
                {
                    { "Operation", "CancelDeploymentInternal" },
                    { "DeploymentId", deployment.DeploymentId }
                });
            }

            Trace.TraceInformation("[Delete deployment {0}] Finished.", deployment.DeploymentId);
        }

        /// <summary>
        /// Commits through the injected unit of work; the queued path calls it twice, once for the
        /// deletion flag and once for the cancellation.
        /// </summary>
        private void Save()
        {
            unitOfWork.Commit();
        }
    }
}
