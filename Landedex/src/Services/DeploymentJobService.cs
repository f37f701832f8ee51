/*
 * Creates deployment jobs, finds them by job id, adds messages to them and maps them to view
 * models. Each DeploymentJob wraps an inner Job, and the job service sets that Job up, starts it,
 * stores its messages and counts them. ToModel builds on ToListModel, and AddMessage looks the job
 * up through GetJob before passing anything to the job service.
 */
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public class DeploymentJobService : IDeploymentJobService
    {
        IDeploymentJobRepository deploymentJobRepository;
        IJobService jobService;
        IUnitOfWork unitOfWork;

        public DeploymentJobService(IDeploymentJobRepository deploymentJobRepository, IJobService jobService, IUnitOfWork unitOfWork)
        {
            this.deploymentJobRepository = deploymentJobRepository;
            this.jobService = jobService;
            this.unitOfWork = unitOfWork;
        }

        public DeploymentJobModel ToListModel(DeploymentJob job)
        {
            return new DeploymentJobModel
            {
                JobId = job.JobId,
                Name = job.Job.Name,
                Started = job.Job.Started,
                Finished = job.Job.Finished,
            };
        }

        public DeploymentJobModel ToModel(DeploymentJob job)
        {
            var model = ToListModel(job);
            // The total message count comes from the job service's counters, not from a field on
            // the job.
            var jobMessages = jobService.GetMessageCounters(job.Job);
            model.MessagesCount = jobMessages.Total;
            model.Status = job.Job.Status;
            model.Created = job.Job.Created;
            model.Updated = job.Job.Updated;
            return model;
        }

        public DeploymentJob GetJob(string jobId)
        {
            return deploymentJobRepository.Get(j => j.JobId == jobId);
        }

        public async Task<DeploymentJob> CreateJob()
        {
            var job = new DeploymentJob { Job = new Job() };
            jobService.SetupJob(job.Job);
            // The id is copied from the inner Job after SetupJob has run on it, so the wrapper and
            // its Job share one id before the job starts.
            job.JobId = job.Job.JobId;
            await jobService.StartJob(job.Job);
            return job;
        }

        public async Task<JobMessageModel> AddMessage(string jobId, string category, string message, string details)
        {
            var job = GetJob(jobId);
            // An unknown id and a job whose status counts as completed both return null, and
            // nothing is stored.
            if (job == null || BuildStatus.IsCompleted(job.Job.Status))
                return null;
            // Created is set in UTC here, before the job service stores the message.
            var jobMessage = new JobMessageModel
            {
                Category = category,
                Message = message,
                Details = details,
                Created = System.DateTime.UtcNow
            };
            await jobService.AddMessage(jobId, jobMessage, false);
            return jobMessage;
        }

        void Save()
        {
            unitOfWork.Commit();
        }
    }
}
