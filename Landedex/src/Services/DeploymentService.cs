/*
 * Runs a deployment from creation to notifications. AddDeployment validates the request, stores a
 * deployment with one queued job and queues a StartDeploymentJob message. Later steps arrive
 * through the build manager queue as operations such as CancelDeploymentInternal,
 * CancellingDeployment and SendDeploymentNotifications. The job methods (RunDeploymentJob,
 * CancelDeploymentJob, CompleteDeploymentJob) move a job between statuses, and once all of a
 * deployment's jobs are completed, CompleteDeployment derives its result. Status changes are
 * committed through the shared unit of work before they are raised as project and environment
 * events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Landedex.Services
{
    /// <summary>
    /// A deployment runs as one job on the build manager ("StartDeploymentJob"); deployment agents
    /// add jobs of their own to it with CreateDeploymentJob. The deployment completes when all its
    /// jobs have: failed if any failed, cancelled if any was cancelled, success otherwise.
    /// </summary>
    public class DeploymentService : IDeploymentService
    {
        // A cancelled deployment whose jobs have not stopped by then is closed anyway.
        private static readonly TimeSpan CancellingTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Used to resolve notification providers by their key at send time.
        /// </summary>
        private ILifetimeScope scope;
        private IDeploymentRepository deploymentRepository;
        private IDeploymentJobRepository deploymentJobRepository;
        private IDeploymentJobService deploymentJobService;
        private IJobService jobService;
        /// <summary>
        /// Lazy, so the build and environment services are created only when Value is first read.
        /// </summary>
        private Lazy<IBuildService> buildService;
        private Lazy<IDeploymentEnvironmentService> environmentService;
        private IQueueingService queueService;
        private IApplicationSettings appSettings;
        private ISystemSettingsService systemSettings;
        private IEmailService emailService;
        private ISecurityContext securityContext;
        private ITimeZoneService timeZoneService;
        private ICancellationTokenService cancellationTokenService;
        private IProjectEvents projectEvents;
        private IDeploymentEnvironmentEvents environmentEvents;
        /// <summary>
        /// Shared by all writes; Save commits whatever is pending on it, not only the entity that
        /// was just changed.
        /// </summary>
        private IUnitOfWork unitOfWork;

        public DeploymentService(ILifetimeScope scope, IDeploymentRepository deploymentRepository, IDeploymentJobRepository deploymentJobRepository,
            IDeploymentJobService deploymentJobService, IJobService jobService, Lazy<IBuildService> buildService, Lazy<IDeploymentEnvironmentService> environmentService,
            IQueueingService queueService, IApplicationSettings appSettings, ISystemSettingsService systemSettings, IEmailService emailService,
            ISecurityContext securityContext, ITimeZoneService timeZoneService, ICancellationTokenService cancellationTokenService,
            IProjectEvents projectEvents, IDeploymentEnvironmentEvents environmentEvents, IUnitOfWork unitOfWork)
        {
            this.scope = scope;
            this.deploymentRepository = deploymentRepository;
            this.deploymentJobRepository = deploymentJobRepository;
            this.deploymentJobService = deploymentJobService;
            this.jobService = jobService;
            this.buildService = buildService;
            this.environmentService = environmentService;
            this.queueService = queueService;
            this.appSettings = appSettings;
            this.systemSettings = systemSettings;
            this.emailService = emailService;
            this.securityContext = securityContext;
            this.timeZoneService = timeZoneService;
            this.cancellationTokenService = cancellationTokenService;
            this.projectEvents = projectEvents;
            this.environmentEvents = environmentEvents;
            this.unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Build is null for a deployment with no build job; jobs and messages are mapped through
        /// their own ToModel methods.
        /// </summary>
        public DeploymentModel ToModel(Deployment entity)
        {
            return new DeploymentModel
            {
                DeploymentId = entity.DeploymentId,
                Build = entity.BuildJob != null ? buildService.Value.ToModel(entity.BuildJob.Build) : null,
                Environment = environmentService.Value.ToModel(entity.DeploymentEnvironment),
                Jobs = entity.Jobs.Select(j => deploymentJobService.ToModel(j)).ToList(),
                Messages = entity.Messages.Select(ToModel).ToList(),
                Status = entity.Status,
                Started = entity.Started,
                Finished = entity.Finished,
                Created = entity.Created,
                Updated = entity.Updated
            };
        }

        /// <summary>
        /// A null start id is passed on to the repository as 0.
        /// </summary>
        public IList<ProjectDeploymentModel> GetProjectDeploymentsStoredProc(Project project, int? startDeploymentId, int recordsNumber)
        {
            return deploymentRepository.GetProjectDeployments(project.ProjectId, startDeploymentId ?? 0, recordsNumber);
        }

        public IList<EnvironmentDeploymentModel> GetEnvironmentDeploymentsStoredProc(DeploymentEnvironment environment, int? startDeploymentId, int recordsNumber)
        {
            return deploymentRepository.GetEnvironmentDeployments(environment.DeploymentEnvironmentId, startDeploymentId ?? 0, recordsNumber);
        }

        /// <summary>
        /// Public entry points; both delegate to the stored-procedure variants above.
        /// </summary>
        public IList<ProjectDeploymentModel> GetProjectDeployments(Project project, int? startDeploymentId, int recordsNumber)
        {
            return GetProjectDeploymentsStoredProc(project, startDeploymentId, recordsNumber);
        }

        public IList<EnvironmentDeploymentModel> GetEnvironmentDeployments(DeploymentEnvironment environment, int? startDeploymentId, int recordsNumber)
        {
            return GetEnvironmentDeploymentsStoredProc(environment, startDeploymentId, recordsNumber);
        }

        /// <summary>
        /// Loads the jobs with their Job rows and the environment eagerly, because the status
        /// checks in this class read j.Job.Status. Returns null when no deployment has this id.
        /// </summary>
        public Deployment GetDeployment(int deploymentId)
        {
            return deploymentRepository.GetMany(d => d.DeploymentId == deploymentId)
                .Include(d => d.Jobs).ThenInclude(j => j.Job)
                .Include(d => d.DeploymentEnvironment)
                .FirstOrDefault();
        }

        /// <summary>
        /// The trailing slash of ApplicationUrl is trimmed so the path joins with exactly one
        /// slash; a null setting yields a path starting with /project.
        /// </summary>
        public string GetDeploymentUrl(Deployment deployment)
        {
            var applicationUrl = (systemSettings.GetGeneralSettings().ApplicationUrl ?? "").TrimEnd('/');
            // Falls back to the build's project when the deployment has no project of its own.
            var project = deployment.Project ?? deployment.BuildJob.Build.Project;
            return $"{applicationUrl}/project/{project.Account.Name}/{project.Slug}/deployments/{deployment.DeploymentId}";
        }

        /// <summary>
        /// Only a successful build job of a project the environment accepts can be deployed.
        /// </summary>
        public async Task<Deployment> AddDeployment(DeploymentEnvironment environment, BuildJob buildJob, DeploymentSettingsModel settings = null)
        {
            // A deleted environment is reported as not found.
            if (environment.IsDeleted)
            {
                throw new ResourceNotFoundException("Environment not found or access denied.");
            }
            // Only the build job's own status is checked; a queued, running or failed build job is
            // refused.
            if (!BuildStatus.IsSuccess(buildJob.Job.Status))
            {
                throw new BusinessLogicException("Only a successful build job can be deployed.");
            }
            var project = buildJob.Build.Project;
            // The project must belong to the environment's account and pass the environment's
            // project filter (see IsProjectAllowed).
            if (project.AccountId != environment.AccountId || !IsProjectAllowed(environment, project.ProjectId))
            {
                throw new ForbiddenException($"Project '{project.Name}' cannot be deployed to environment '{environment.Name}'.");
            }

            // Starts as Queued; Started stays unset until RunDeploymentJob moves its first job to
            // running.
            var deployment = new Deployment
            {
                ProjectId = project.ProjectId,
                Project = project,
                JobId = buildJob.JobId,
                BuildJob = buildJob,
                DeploymentEnvironmentId = environment.DeploymentEnvironmentId,
                DeploymentEnvironment = environment,
                Status = BuildStatus.Queued,
                Created = DateTime.UtcNow
            };
            if (settings != null)
            {
                // Stored as JSON; DeploymentWorkerService reads back its EnvironmentVariables to
                // override the environment's variables.
                deployment.Settings = new Landedex.Entities.DeploymentSettings { Deployment = deployment, SettingsJson = JsonUtility.Serialize(settings, false) };
            }
            deploymentRepository.Add(deployment);

            // The first job is named after the environment and queued. It is added to both the
            // deployment's collection and the repository before a single commit.
            var job = await deploymentJobService.CreateJob();
            job.Job.Name = environment.Name;
            job.Job.Status = BuildStatus.Queued;
            job.Deployment = deployment;
            deployment.Jobs.Add(job);
            deploymentJobRepository.Add(job);
            // Committed before the events, because they re-read the deployment through the
            // repository queries by its id.
            Save();

            await projectEvents.DeploymentAdded(project.ProjectId, new ProjectDeploymentAddedEventArgs
            {
                ProjectId = project.ProjectId,
                EnvironmentId = environment.DeploymentEnvironmentId,
                Deployment = GetProjectDeployments(project, deployment.DeploymentId, 1).FirstOrDefault()
            });
            await environmentEvents.DeploymentAdded(environment.DeploymentEnvironmentId, new EnvironmentDeploymentAddedEventArgs
            {
                ProjectId = project.ProjectId,
                EnvironmentId = environment.DeploymentEnvironmentId,
                Deployment = GetEnvironmentDeployments(environment, deployment.DeploymentId, 1).FirstOrDefault()
            });

            // Only queues a StartDeploymentJob message; the job stays Queued until it is run.
            await StartDeploymentJob(job.JobId);
            return deployment;
        }

        /// <summary>
        /// A job added by a deployment agent to the deployment of the parent job; it runs on the
        /// agent, which completes it.
        /// </summary>
        public async Task<string> CreateDeploymentJob(string parentJobId, string jobName)
        {
            // Returns the new job's id to the agent, which later reports its result through
            // CompleteDeploymentJob.
            var parentJob = deploymentJobService.GetJob(parentJobId);
            if (parentJob == null)
            {
                throw new ResourceNotFoundException("Deployment job '{0}' was not found", parentJobId);
            }
            // Cancelling counts as finished here, so no agent job can join a deployment that is
            // being shut down.
            var deployment = GetDeployment(parentJob.DeploymentId);
            if (BuildStatus.IsCompleted(deployment.Status) || BuildStatus.IsCancelling(deployment.Status))
            {
                throw new BusinessLogicException("Deployment has already finished.");
            }

            // Agent jobs start as Running with Started set, skipping Queued. They are linked only
            // through DeploymentId, not through the loaded deployment's Jobs collection.
            var job = await deploymentJobService.CreateJob();
            job.Job.Name = jobName;
            job.Job.Status = BuildStatus.Running;
            job.Job.Started = DateTime.UtcNow;
            job.DeploymentId = deployment.DeploymentId;
            deploymentJobRepository.Add(job);
            Save();

            // A deployment with no project raises no event for the new job; environment listeners
            // are not told either way.
            if (deployment.ProjectId.HasValue)
            {
                await projectEvents.DeploymentJobsAdded(deployment.ProjectId.Value, new DeploymentJobsAddedEventArgs
                {
                    DeploymentId = deployment.DeploymentId,
                    Jobs = new List<DeploymentJobModel> { deploymentJobService.ToListModel(job) }
                });
            }
            return job.JobId;
        }

        /// <summary>
        /// Raises an error for a finished deployment and does nothing for one already cancelling.
        /// The cancellation itself runs later in CancelDeploymentInternal, through the build
        /// manager queue.
        /// </summary>
        public async Task CancelDeployment(Deployment deployment)
        {
            if (BuildStatus.IsCompleted(deployment.Status))
            {
                throw new BusinessLogicException("Deployment has already finished.");
            }
            if (BuildStatus.IsCancelling(deployment.Status))
            {
                return;
            }
            await queueService.SendMessageAsync(BuildManagerQueue, false, null, new Dictionary<string, object>
            {
                { "Operation", "CancelDeploymentInternal" },
                { "DeploymentId", deployment.DeploymentId }
            });
        }

        /// <summary>
        /// A job that has not started is cancelled at once; a running one is asked to stop, and
        /// "CancellingDeployment" closes whatever has not stopped after CancellingTimeout.
        /// </summary>
        public async Task CancelDeploymentInternal(int deploymentId)
        {
            var deployment = GetDeployment(deploymentId);
            // Repeated or late messages for a missing or finished deployment are ignored.
            if (deployment == null || BuildStatus.IsCompleted(deployment.Status))
            {
                return;
            }

            // ToList snapshots the pending jobs, because cancelling changes their status during
            // the loop.
            foreach (var job in deployment.Jobs.Where(j => !BuildStatus.IsCompleted(j.Job.Status)).ToList())
            {
                await CancelDeploymentJob(job.JobId, "Deployment has been cancelled");
            }

            // Re-read to pick up the state stored by the cancellations above. If the deployment is
            // still not completed, it is marked Cancelling and a CancellingDeployment message is
            // scheduled CancellingTimeout (30 seconds) from now.
            deployment = GetDeployment(deploymentId);
            if (!BuildStatus.IsCompleted(deployment.Status))
            {
                await SetDeploymentStatus(deployment, BuildStatus.Cancelling);
                await queueService.SendMessageAsync(BuildManagerQueue, false, null, new Dictionary<string, object>
                {
                    { "Operation", "CancellingDeployment" },
                    { "DeploymentId", deploymentId }
                }, null, DateTime.UtcNow.Add(CancellingTimeout));
            }
        }

        /// <summary>
        /// Only sends the queue message; nothing is changed in storage here.
        /// </summary>
        public Task StartDeploymentJob(string jobId)
        {
            return queueService.SendMessageAsync(BuildManagerQueue, false, null, new Dictionary<string, object>
            {
                { "Operation", "StartDeploymentJob" },
                { "JobId", jobId }
            });
        }

        /// <summary>
        /// Moves a queued job, and its deployment, to running; any other job is left as it is, and
        /// DeploymentWorkerService then does not run it.
        /// </summary>
        public async Task RunDeploymentJob(string jobId)
        {
            // A missing job, or one that is no longer Queued (for example one already cancelled),
            // is only traced.
            var job = deploymentJobService.GetJob(jobId);
            if (job == null || !BuildStatus.IsQueued(job.Job.Status))
            {
                Trace.TraceWarning("Deployment job {0} is not queued and is not run.", jobId);
                return;
            }

            job.Job.Status = BuildStatus.Running;
            job.Job.Started = DateTime.UtcNow;
            job.Job.Updated = job.Job.Started;
            var deployment = GetDeployment(job.DeploymentId);
            // Started is set by the first job that runs and kept for the jobs that follow.
            if (deployment.Started == null)
            {
                deployment.Started = job.Job.Started;
            }
            // The job and deployment timestamps are committed together, before any events are
            // raised.
            Save();

            await SendJobStatusChanged(deployment, job);
            await SetDeploymentStatus(deployment, BuildStatus.Running);
        }

        /// <summary>
        /// Adds the reason as a warning and signals the job's cancellation token. A queued job is
        /// then finished as Cancelled; a running one is marked Cancelling, and its completion is
        /// left to CompleteDeploymentJob or CancellingDeployment.
        /// </summary>
        public async Task CancelDeploymentJob(string jobId, string reason)
        {
            var job = deploymentJobService.GetJob(jobId);
            if (job == null || BuildStatus.IsCompleted(job.Job.Status))
            {
                return;
            }

            if (!string.IsNullOrEmpty(reason))
            {
                await jobService.AddMessage(jobId, new JobMessageModel { Category = "warning", Message = reason, Created = DateTime.UtcNow });
            }
            // Signalled before the status change; DeploymentWorkerService links this token into
            // the token it passes to the provider.
            cancellationTokenService.CancelToken(jobId);

            if (BuildStatus.IsQueued(job.Job.Status))
            {
                // Nothing runs it yet, so it is finished here.
                await FinishDeploymentJob(job, BuildStatus.Cancelled);
            }
            else
            {
                // Cancelling makes CompleteDeploymentJob record Cancelled whatever status the job
                // later reports.
                job.Job.Status = BuildStatus.Cancelling;
                job.Job.Updated = DateTime.UtcNow;
                Save();
                await SendJobStatusChanged(GetDeployment(job.DeploymentId), job);
            }
        }

        /// <summary>
        /// Handles the delayed message: any job still not completed after the timeout is forced to
        /// Cancelled, then the deployment is completed from a fresh read.
        /// </summary>
        public async Task CancellingDeployment(int deploymentId)
        {
            var deployment = GetDeployment(deploymentId);
            if (deployment == null || BuildStatus.IsCompleted(deployment.Status))
            {
                return;
            }
            foreach (var job in deployment.Jobs.Where(j => !BuildStatus.IsCompleted(j.Job.Status)).ToList())
            {
                await FinishDeploymentJob(job, BuildStatus.Cancelled);
            }
            // The deployment is Cancelling by now, so the result is Cancelled unless some job
            // failed.
            await CompleteDeployment(GetDeployment(deploymentId));
        }

        public async Task CompleteDeployment(Deployment deployment)
        {
            if (BuildStatus.IsCompleted(deployment.Status))
            {
                return;
            }
            // Precedence: any failed job gives Failed; otherwise any cancelled job, or a
            // cancelling deployment, gives Cancelled; otherwise Success. Example: Success and
            // Cancelled give Cancelled, Failed and Cancelled give Failed, and no jobs at all give
            // Success.
            var statuses = deployment.Jobs.Select(j => j.Job.Status).ToList();
            var status = statuses.Any(BuildStatus.IsFailed) ? BuildStatus.Failed
                : statuses.Any(BuildStatus.IsCancelled) || BuildStatus.IsCancelling(deployment.Status) ? BuildStatus.Cancelled
                : BuildStatus.Success;
            // Finished is set before SetDeploymentStatus so that the status event carries it.
            deployment.Finished = DateTime.UtcNow;
            await SetDeploymentStatus(deployment, status);

            // Notifications run later, from a separate queue message, not inline.
            await queueService.SendMessageAsync(BuildManagerQueue, false, null, new Dictionary<string, object>
            {
                { "Operation", "SendDeploymentNotifications" },
                { "DeploymentId", deployment.DeploymentId }
            });
        }

        /// <summary>
        /// An unknown id gives false.
        /// </summary>
        public bool DeploymentCompleted(int deploymentId)
        {
            var deployment = deploymentRepository.GetById(deploymentId);
            return deployment != null && BuildStatus.IsCompleted(deployment.Status);
        }

        /// <summary>
        /// A job that was being cancelled ends as cancelled whatever it reports; the error of a
        /// failed job is added to its messages.
        /// </summary>
        public async Task CompleteDeploymentJob(string deploymentJobId, string status, Exception ex = null)
        {
            // A missing job or one already completed is ignored, so a duplicate report changes
            // nothing.
            var job = deploymentJobService.GetJob(deploymentJobId);
            if (job == null || BuildStatus.IsCompleted(job.Job.Status))
            {
                return;
            }
            if (ex != null)
            {
                await jobService.AddMessage(deploymentJobId, new JobMessageModel { Category = "error", Message = ex.Message, Details = ex.ToString(), Created = DateTime.UtcNow });
            }
            // Example: a Cancelling job reporting Success ends as Cancelled; a running job
            // reporting anything other than success or cancelled ends as Failed.
            var finalStatus = BuildStatus.IsCancelling(job.Job.Status) ? BuildStatus.Cancelled
                : BuildStatus.IsSuccess(status) ? BuildStatus.Success : BuildStatus.IsCancelled(status) ? BuildStatus.Cancelled : BuildStatus.Failed;
            await FinishDeploymentJob(job, finalStatus);

            // The deployment completes only when all its jobs are completed, so the job that
            // finishes last triggers CompleteDeployment.
            var deployment = GetDeployment(job.DeploymentId);
            if (deployment.Jobs.All(j => BuildStatus.IsCompleted(j.Job.Status)))
            {
                await CompleteDeployment(deployment);
            }
        }

        /// <summary>
        /// E-mails to the account's users whose deployment notification settings ask for it,
        /// then the notifications of the environment's settings.
        /// </summary>
        public async Task SendDeploymentNotifications(int deploymentId)
        {
            // Cancelled deployments, and deployments with no build job, send nothing.
            var deployment = GetDeployment(deploymentId);
            if (deployment == null || BuildStatus.IsCancelled(deployment.Status) || deployment.BuildJob == null)
            {
                return;
            }

            var build = deployment.BuildJob.Build;
            var account = build.Project.Account;
            // Any status other than Failed counts as passed.
            var passed = !BuildStatus.IsFailed(deployment.Status);
            // The most recent earlier deployment of the same project to the same environment that
            // ended as Success or Failed; cancelled ones are skipped.
            var previous = deploymentRepository.GetMany(d => d.DeploymentEnvironmentId == deployment.DeploymentEnvironmentId && d.ProjectId == deployment.ProjectId
                    && d.DeploymentId < deployment.DeploymentId && (d.Status == BuildStatus.Success || d.Status == BuildStatus.Failed))
                .OrderByDescending(d => d.DeploymentId).FirstOrDefault();
            // Changed when there is no previous deployment or its outcome differs. Example:
            // previous Success and now Failed gives IsFailed false == passed false, so true.
            var statusChanged = previous == null || BuildStatus.IsFailed(previous.Status) == passed;

            // Times are shown in the account's time zone in the short general format; Duration
            // uses TimeSpan's default text.
            var data = new DeploymentNotificationTemplateData
            {
                DeploymentId = deployment.DeploymentId,
                Passed = passed,
                Failed = !passed,
                Status = passed ? "completed" : "failed",
                Started = deployment.Started != null ? timeZoneService.ConvertFromUtc(account.TimeZoneId, deployment.Started.Value.UtcDateTime).ToString("g") : null,
                Finished = deployment.Finished != null ? timeZoneService.ConvertFromUtc(account.TimeZoneId, deployment.Finished.Value.UtcDateTime).ToString("g") : null,
                Duration = deployment.Started != null && deployment.Finished != null ? (deployment.Finished.Value - deployment.Started.Value).ToString() : null,
                DeploymentUrl = GetDeploymentUrl(deployment),
                NotificationSettingsUrl = $"{(systemSettings.GetGeneralSettings().ApplicationUrl ?? "").TrimEnd('/')}/notifications",
                Build = await buildService.Value.GetBuildNotificationData(account, build),
                BuildJob = await buildService.Value.GetBuildJobNotificationData(account, deployment.BuildJob),
                Environment = new EnvironmentNotificationTemplateData { Name = deployment.DeploymentEnvironment.Name },
                Messages = deployment.Messages.Select(ToModel).ToList()
            };

            // An e-mail failure is traced and stops the remaining e-mails, but not the provider
            // notifications below.
            try
            {
                var emailSettings = systemSettings.GetEmailSettings();
                foreach (var membership in account.Users)
                {
                    // Membership-level settings apply when the membership has a
                    // successful-deployment setting; otherwise the user's own settings are used,
                    // for both outcomes.
                    IHaveNotificationSettings settings = membership.SuccessfulDeploymentNotification != null ? (IHaveNotificationSettings)membership : membership.User;
                    // Users without the View right on the project are skipped.
                    if (!securityContext.IsAccessRightAllowed(membership, build.Project.AccessRights, "View")) continue;
                    var setting = passed ? settings.SuccessfulDeploymentNotification : settings.FailedDeploymentNotification;
                    // && binds before ||: notify on "all", or on "myCommits" when the user's full
                    // name or e-mail matches the build author, ignoring case.
                    var notify = setting == "all" || setting == "myCommits"
                        && (membership.User.FullName.Equals(build.AuthorName, StringComparison.OrdinalIgnoreCase) || membership.User.Email.Equals(build.AuthorEmail, StringComparison.OrdinalIgnoreCase));
                    // Users who asked for status changes only are skipped when the outcome matches
                    // the previous deployment.
                    if (!notify || settings.NotifyWhenDeploymentStatusChangedOnly && !statusChanged) continue;
                    await emailService.SendEmail(membership.User.Email, null, "ProjectDeploymentCompleted", data, null, emailSettings.NoReplyNotificationsEmail, emailSettings.NoReplyNotificationsName);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error sending deployment email notification (deploymentId={0}): {1}", deploymentId, ex.Message);
            }

            // Providers come from the environment's settings; a missing settings object or list
            // means no providers.
            var environmentSettings = environmentService.Value.ToModel(deployment.DeploymentEnvironment).Settings;
            foreach (var notification in environmentSettings != null && environmentSettings.Notifications != null ? environmentSettings.Notifications : new List<NotificationEntry>())
            {
                // An entry fires when any of its three conditions holds, and then sends once.
                if (!(notification.Settings.OnBuildSuccess && passed || notification.Settings.OnBuildFailure && !passed || notification.Settings.OnBuildStatusChanged && statusChanged))
                {
                    continue;
                }
                try
                {
                    // The provider key selects the implementation; a key with no registration is
                    // thrown into the catch below.
                    var provider = scope.ResolveOptionalKeyed<IBuildNotificationService>(notification.Provider);
                    if (provider == null)
                    {
                        throw new InvalidOperationException("Unknown notification provider: " + notification.Provider);
                    }
                    await provider.SendNotification(account, notification.Settings, data);
                }
                catch (Exception ex)
                {
                    // A failure is kept as a deployment message; the other providers are still tried.
                    var message = new DeploymentMessage { Category = "error", Message = $"Error sending {notification.Provider} notification: {ex.Message}", Created = DateTime.UtcNow };
                    // Saved and pushed to project listeners, like the deployment's other messages.
                    deployment.Messages.Add(message);
                    Save();
                    if (deployment.ProjectId.HasValue)
                    {
                        await projectEvents.DeploymentMessageAdded(deployment.ProjectId.Value, new DeploymentMessageAddedEventArgs { DeploymentId = deploymentId, Message = ToModel(message) });
                    }
                }
            }
        }

        /// <summary>
        /// Both overloads stamp Updated and commit at once.
        /// </summary>
        public void Update(Deployment deployment)
        {
            deployment.Updated = DateTime.UtcNow;
            deploymentRepository.Update(deployment);
            Save();
        }

        public void Update(DeploymentJob deploymentJob)
        {
            deploymentJob.Job.Updated = DateTime.UtcNow;
            deploymentJobRepository.Update(deploymentJob);
            Save();
        }

        /// <summary>
        /// Sets the final status and times and commits, lets the job service finish the job,
        /// commits its changes, then notifies. No deployment-level completion happens here.
        /// </summary>
        private async Task FinishDeploymentJob(DeploymentJob job, string status)
        {
            job.Job.Status = status;
            job.Job.Finished = DateTime.UtcNow;
            job.Job.Updated = job.Job.Finished;
            Save();
            await jobService.FinishJob(job.Job);
            Save();
            await SendJobStatusChanged(GetDeployment(job.DeploymentId), job);
        }

        /// <summary>
        /// Commits, then raises the change to project listeners (when there is a project) and to
        /// environment listeners.
        /// </summary>
        private async Task SetDeploymentStatus(Deployment deployment, string status)
        {
            deployment.Status = status;
            deployment.Updated = DateTime.UtcNow;
            Save();

            var args = new DeploymentStatusChangedEventArgs { DeploymentId = deployment.DeploymentId, Status = status, Started = deployment.Started, Finished = deployment.Finished };
            if (deployment.ProjectId.HasValue)
            {
                await projectEvents.DeploymentStatusChanged(deployment.ProjectId.Value, args);
            }
            await environmentEvents.DeploymentStatusChanged(deployment.DeploymentEnvironmentId, args);
        }

        /// <summary>
        /// Job changes go to project listeners only; a deployment that is null or has no project
        /// raises nothing.
        /// </summary>
        private async Task SendJobStatusChanged(Deployment deployment, DeploymentJob job)
        {
            if (deployment != null && deployment.ProjectId.HasValue)
            {
                await projectEvents.DeploymentJobStatusChanged(deployment.ProjectId.Value, new DeploymentJobStatusChangedEventArgs
                {
                    JobId = job.JobId,
                    Status = job.Job.Status,
                    Started = job.Job.Started,
                    Finished = job.Job.Finished
                });
            }
        }

        /// <summary>
        /// Only allows listed projects; Except allows every project not listed; any other mode
        /// allows all. A null list counts as not listed, so Only with no list allows nothing.
        /// </summary>
        private static bool IsProjectAllowed(DeploymentEnvironment environment, int projectId)
        {
            var selected = environment.Projects != null && environment.Projects.Any(p => p.ProjectId == projectId);
            switch (environment.ProjectsMode)
            {
                case DeploymentEnvironmentProjectsMode.Only: return selected;
                case DeploymentEnvironmentProjectsMode.Except: return !selected;
                default: return true;
            }
        }

        private static DeploymentMessageModel ToModel(DeploymentMessage message)
        {
            return new DeploymentMessageModel { Category = message.Category, Message = message.Message, Details = message.Details, Created = message.Created };
        }

        /// <summary>
        /// The queue name is read from settings on each use.
        /// </summary>
        private string BuildManagerQueue => appSettings.GetSetting("Messaging.BuildManagerQueueName");

        /// <summary>
        /// Every write in this class is committed through here.
        /// </summary>
        private void Save()
        {
            unitOfWork.Commit();
        }
    }
}
