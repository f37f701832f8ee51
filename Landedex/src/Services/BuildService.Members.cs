/*
 * Holds the injected services and repositories that the other BuildService pieces use. It maps
 * Build entities to list and detail models, and queries a project's builds, skipping soft-deleted
 * rows except in the lookup by id. It also drives the build lifecycle: creating builds from
 * commits or pull requests, handing jobs to workers, completing them and cancelling builds. Queued
 * work is split into pairs of methods: one sends a message to the build manager queue with an
 * "Operation" header and ids, and a matching method with the same inputs does the work. Methods
 * that change job state run inside a distributed lock keyed by the account (GetAccountJobsMutex),
 * so scheduling, completion and cancellation of one account's jobs do not interleave. A cache set
 * kept for each project lists the cache keys that depend on its last build, so LastBuildChanged
 * can drop them all together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Utilities;
using Autofac;
using Microsoft.EntityFrameworkCore;

namespace Landedex.Services
{
    /// <summary>
    /// The fields, constructor, constants and helpers the other BuildService pieces use, and the
    /// IBuildService members no piece implements.
    /// </summary>
    public partial class BuildService : IBuildService
    {
        /// <summary>
        /// 600 seconds is ten minutes.
        /// </summary>
        private const int DEFAULT_JOB_START_TIMEOUT_SECONDS = 600;
        // Upper bound (exclusive) of a cloud's load for it to take a rescheduled job.
        private const int MAX_PROJECT_HISTORY_RECORDS = 100;
        // A failed CreatingBuildAsync is queued again until this many attempts were made.
        private const int MAX_CREATE_BUILD_ATTEMPTS = 3;

        /// <summary>
        /// These are names of build variables. The three override helpers below read the
        /// LANDEDEX_BACKUP_CLOUD, LANDEDEX_BUILD_CACHE and LANDEDEX_ARTIFACT_STORAGE values through
        /// GetBuildJobVariable.
        /// </summary>
        private const string LANDEDEX_SCHEDULED_BUILD_VARIABLE = "LANDEDEX_SCHEDULED_BUILD";
        private const string LANDEDEX_BUILD_PRIORITY_VARIABLE = "LANDEDEX_BUILD_PRIORITY";
        private const string LANDEDEX_JOB_NUMBER_VARIABLE = "LANDEDEX_JOB_NUMBER";
        private const string LANDEDEX_PULL_REQUEST_HEAD_COMMIT = "LANDEDEX_PULL_REQUEST_HEAD_COMMIT";
        private const string LANDEDEX_PULL_REQUEST_HEAD_REPO_NAME = "LANDEDEX_PULL_REQUEST_HEAD_REPO_NAME";
        private const string LANDEDEX_PULL_REQUEST_HEAD_REPO_BRANCH = "LANDEDEX_PULL_REQUEST_HEAD_REPO_BRANCH";
        private const string LANDEDEX_BACKUP_CLOUD_VARIABLE = "LANDEDEX_BACKUP_CLOUD";
        private const string LANDEDEX_BUILD_CACHE_VARIABLE = "LANDEDEX_BUILD_CACHE";
        private const string LANDEDEX_ARTIFACT_STORAGE_VARIABLE = "LANDEDEX_ARTIFACT_STORAGE";
        private const string JOB_NAME_VARIABLE = "job_name";
        private const string JOB_GROUP_VARIABLE = "job_group";
        private const string JOB_DEPENDS_ON_VARIABLE = "job_depends_on";
        private const string JOBS_PER_GROUP_VARIABLE = "jobs_per_group";
        private const string JOB_ALLOW_CANCELLATION_VARIABLE = "job_allow_cancellation";

        /// <summary>
        /// Every dependency is assigned once in the constructor and never replaced. The lifetime
        /// scope is used to resolve the source control provider registered under a project's
        /// repository type.
        /// </summary>
        private readonly ILifetimeScope scope;
        private readonly IApplicationSettings appSettings;
        private readonly ISystemSettingsService systemSettings;
        private readonly IEventLogService eventLog;
        private readonly ICacheService cache;
        private readonly IQueueingService queueService;
        private readonly IAccountEvents accountEvents;
        private readonly IProjectEvents projectEvents;
        private readonly IBuildJobEvents buildJobEvents;
        private readonly ISecurityContext securityContext;
        private readonly IServerLicensingClientService licenseClientService;
        private readonly IEncryptionService encryptionService;
        private readonly IAccountService accountService;
        private readonly IAccountQuotasService accountQuotasService;
        private readonly IJobService jobService;
        private readonly IBuildJobService buildJobService;
        private readonly IBuildWorkerImageService buildWorkerImageService;
        private readonly IBuildCloudConfigurationService buildCloudConfigurationService;
        private readonly IBuildCacheConfigurationService buildCacheConfigurationService;
        private readonly IArtifactStorageConfigurationService artifactStorageConfigurationService;
        private readonly ICancellationTokenService cancellationTokenService;
        private readonly ITimeZoneService timeZoneService;
        private readonly IEmailService emailService;
        private readonly INuGetServiceV2 nugetService;
        private readonly IDeploymentDeletionService deploymentDeletionService;
        private readonly IUnitOfWork unitOfWork;
        private readonly IAccountRepository accountRepository;
        private readonly IProjectRepository projectRepository;
        private readonly IBuildRepository buildRepository;
        private readonly IBuildBranchRepository buildBranchRepository;
        private readonly IBuildTagRepository buildTagRepository;
        private readonly IBuildPullRequestRepository buildPullRequestRepository;
        private readonly IAccountQueuedJobRepository accountQueuedJobRepository;
        private readonly IBuildCloudJobRepository buildCloudJobRepository;

        /// <summary>
        /// All dependencies arrive by injection and are stored as they are. Nothing checks them for
        /// null, so a missing dependency shows up only when a method first uses it.
        /// </summary>
        public BuildService(
            ILifetimeScope scope,
            IApplicationSettings appSettings,
            ISystemSettingsService systemSettings,
            IEventLogService eventLog,
            ICacheService cache,
            IQueueingService queueService,
            IAccountEvents accountEvents,
            IProjectEvents projectEvents,
            IBuildJobEvents buildJobEvents,
            ISecurityContext securityContext,
            IServerLicensingClientService licenseClientService,
            IEncryptionService encryptionService,
            IAccountService accountService,
            IAccountQuotasService accountQuotasService,
            IJobService jobService,
            IBuildJobService buildJobService,
            IBuildWorkerImageService buildWorkerImageService,
            IBuildCloudConfigurationService buildCloudConfigurationService,
            IBuildCacheConfigurationService buildCacheConfigurationService,
            IArtifactStorageConfigurationService artifactStorageConfigurationService,
            ICancellationTokenService cancellationTokenService,
            ITimeZoneService timeZoneService,
            IEmailService emailService,
            INuGetServiceV2 nugetService,
            IDeploymentDeletionService deploymentDeletionService,
            IUnitOfWork unitOfWork,
            IAccountRepository accountRepository,
            IProjectRepository projectRepository,
            IBuildRepository buildRepository,
            IBuildBranchRepository buildBranchRepository,
            IBuildTagRepository buildTagRepository,
            IBuildPullRequestRepository buildPullRequestRepository,
            IAccountQueuedJobRepository accountQueuedJobRepository,
            IBuildCloudJobRepository buildCloudJobRepository)
        {
            this.scope = scope;
            this.appSettings = appSettings;
            this.systemSettings = systemSettings;
            this.eventLog = eventLog;
            this.cache = cache;
            this.queueService = queueService;
            this.accountEvents = accountEvents;
            this.projectEvents = projectEvents;
            this.buildJobEvents = buildJobEvents;
            this.securityContext = securityContext;
            this.licenseClientService = licenseClientService;
            this.encryptionService = encryptionService;
            this.accountService = accountService;
            this.accountQuotasService = accountQuotasService;
            this.jobService = jobService;
            this.buildJobService = buildJobService;
            this.buildWorkerImageService = buildWorkerImageService;
            this.buildCloudConfigurationService = buildCloudConfigurationService;
            this.buildCacheConfigurationService = buildCacheConfigurationService;
            this.artifactStorageConfigurationService = artifactStorageConfigurationService;
            this.cancellationTokenService = cancellationTokenService;
            this.timeZoneService = timeZoneService;
            this.emailService = emailService;
            this.nugetService = nugetService;
            this.deploymentDeletionService = deploymentDeletionService;
            this.unitOfWork = unitOfWork;
            this.accountRepository = accountRepository;
            this.projectRepository = projectRepository;
            this.buildRepository = buildRepository;
            this.buildBranchRepository = buildBranchRepository;
            this.buildTagRepository = buildTagRepository;
            this.buildPullRequestRepository = buildPullRequestRepository;
            this.accountQueuedJobRepository = accountQueuedJobRepository;
            this.buildCloudJobRepository = buildCloudJobRepository;
        }

        /// <summary>
        /// Read from application settings on every access, not cached. Every queue message sent
        /// from this class goes to this queue name.
        /// </summary>
        private string BuildManagerQueue => appSettings.GetSetting("Messaging.BuildManagerQueueName");

        // Models ==========================================

        public BuildModel ToListModel(Build build)
        {
            // Copies only the build's own columns and touches no Jobs or Messages navigation, so
            // list views need nothing extra loaded. IsTag is derived: it is true exactly when Tag
            // is neither null nor empty.
            var model = new BuildModel
            {
                BuildId = build.BuildId,
                ProjectId = build.ProjectId,
                BuildNumber = build.BuildNumber,
                Version = build.Version,
                Message = build.Message,
                Branch = build.Branch,
                Tag = build.Tag,
                IsTag = !string.IsNullOrEmpty(build.Tag),
                CommitId = build.CommitId,
                AuthorName = build.AuthorName,
                AuthorEmail = build.AuthorEmail,
                AuthorUsername = build.AuthorUsername,
                CommitterName = build.CommitterName,
                CommitterEmail = build.CommitterEmail,
                CommitterUsername = build.CommitterUsername,
                Committed = build.Committed,
                PullRequestId = build.PullRequestId,
                PullRequestName = build.PullRequestName,
                PullRequestHeadCommitId = build.PullRequestHeadCommitId,
                PullRequestHeadRepository = build.PullRequestHeadRepository,
                PullRequestHeadBranch = build.PullRequestHeadBranch,
                Status = build.Status,
                Started = build.Started,
                Finished = build.Finished,
                Created = build.Created,
                Updated = build.Updated
            };
            // Must run after Message is filled in, because it replaces Message with its first
            // line.
            UpdateListModel(model);
            return model;
        }

        /// <summary>
        /// Splits the full commit message a list model holds into its title and the rest.
        /// </summary>
        public void UpdateListModel(BuildModel model)
        {
            // The extended part is taken first because the next line overwrites Message with the
            // title. If the order were swapped, or the method ran twice on the same model,
            // MessageExtended would come out null.
            model.MessageExtended = GetBuildExtendedMessage(model.Message);
            model.Message = GetBuildBriefMessage(model.Message);
        }

        /// <summary>
        /// Builds on the list model and adds jobs and messages. It therefore needs build.Jobs and
        /// build.Messages to be non-null.
        /// </summary>
        public BuildModel ToModel(Build build)
        {
            var model = ToListModel(build);
            // Calls ToModel(m), which binds to the private BuildMessage overload below, not to
            // this method.
            model.Jobs = build.Jobs.Select(j => buildJobService.ToListModel(j)).ToList();
            model.Messages = build.Messages.Select(m => ToModel(m)).ToList();
            return model;
        }

        private BuildMessageModel ToModel(BuildMessage message)
        {
            return new BuildMessageModel { Category = message.Category, Message = message.Message, Details = message.Details, Created = message.Created };
        }

        public string GetBuildBriefMessage(string fullMessage)
        {
            // Null input gives null. Example: "  Fix bug\r\n\r\nMore " is trimmed to "Fix
            // bug\r\n\r\nMore", split on '\n' to "Fix bug\r", and then "\r" is removed, giving
            // "Fix bug".
            return fullMessage?.Trim().Split('\n')[0].TrimEnd('\r');
        }

        public string GetBuildExtendedMessage(string fullMessage)
        {
            // Splits at the first '\n' into at most two parts and returns the second part trimmed.
            // Example: "Fix bug\r\n\r\nMore" becomes "Fix bug\r" and "\r\nMore", so the result is
            // "More". Null, a single line, or whitespace after the first line all give null.
            var lines = (fullMessage ?? "").Trim().Split(new[] { '\n' }, 2);
            return lines.Length > 1 && lines[1].Trim().Length > 0 ? lines[1].Trim() : null;
        }

        // Queries =========================================

        public IQueryable<Build> GetAllBuilds(Account account)
        {
            // Covers every project of the account, excluding deleted builds, in ascending id
            // order. The query is returned unexecuted, so callers can add filters or paging before
            // it reaches the database.
            return buildRepository.GetMany(b => b.Project.AccountId == account.AccountId && !b.IsDeleted).OrderBy(b => b.BuildId);
        }

        private IQueryable<Build> ProjectBuilds(Project project, string branch)
        {
            // Base query for a project's non-deleted builds. A null or empty branch means all
            // branches.
            var builds = buildRepository.GetMany(b => b.ProjectId == project.ProjectId && !b.IsDeleted);
            return string.IsNullOrEmpty(branch) ? builds : builds.Where(b => b.Branch == branch);
        }

        public IList<Build> GetBuilds(Project project, string branch, int? startBuildId, int recordsNumber, bool? includeJobs = false)
        {
            // Keyset paging: startBuildId is an exclusive upper bound, and null starts from the
            // newest build. Example: with startBuildId 50 and recordsNumber 20, the result is up
            // to 20 builds with ids below 50, from 49 down. The next page passes the smallest id
            // returned.
            var builds = ProjectBuilds(project, branch).Where(b => startBuildId == null || b.BuildId < startBuildId);
            // includeJobs is nullable, and only an explicit true loads jobs with their Job rows.
            if (includeJobs == true)
            {
                builds = builds.Include(b => b.Jobs).ThenInclude(j => j.Job);
            }
            // Newest first, so Take keeps the most recent builds below the start id.
            return builds.OrderByDescending(b => b.BuildId).Take(recordsNumber).ToList();
        }

        public IList<BuildDeploymentModel> GetDeployableBuilds(Project project, int? startBuildId = null, int? recordsNumber = null)
        {
            // Only successful builds qualify, with the same exclusive startBuildId paging. A null
            // recordsNumber means no limit (int.MaxValue). The message is reduced to its first
            // line.
            var builds = ProjectBuilds(project, null).Where(b => b.Status == BuildStatus.Success && (startBuildId == null || b.BuildId < startBuildId))
                .OrderByDescending(b => b.BuildId).Take(recordsNumber ?? int.MaxValue).ToList();
            return builds.Select(b => new BuildDeploymentModel
            {
                BuildId = b.BuildId,
                Version = b.Version,
                Message = GetBuildBriefMessage(b.Message),
                Branch = b.Branch,
                PullRequestId = b.PullRequestId,
                Finished = b.Finished,
                Jobs = b.Jobs.Select(j => new BuildDeploymentModel.BuildJobModel { JobId = j.JobId, Name = j.Job.Name }).ToList()
            }).ToList();
        }

        public Build GetPreviousBuild(Build build)
        {
            // The nearest earlier build of the project on any branch and in any status. Returns
            // null for the project's first build.
            return buildRepository.GetMany(b => b.ProjectId == build.ProjectId && b.BuildId < build.BuildId && !b.IsDeleted).OrderByDescending(b => b.BuildId).FirstOrDefault();
        }

        public Build GetLastBuild(Project project, string branch, bool includePRs = false)
        {
            // Pull request builds are left out unless includePRs is set. Status is not considered,
            // so a queued or failed build can be returned.
            return ProjectBuilds(project, branch).Where(b => includePRs || b.PullRequestId == null).OrderByDescending(b => b.BuildId).FirstOrDefault();
        }

        /// <summary>
        /// With successfulBuildsOnly false, this returns the latest build in any status. pr null
        /// means both kinds; true means only pull request builds; false means only builds without a
        /// PullRequestId. A null or empty tag applies no tag filter.
        /// </summary>
        public Build GetLastSuccessfulBuild(Project project, string branch, string tag, bool successfulBuildsOnly = true, bool? pr = null)
        {
            var builds = ProjectBuilds(project, branch).Where(b => !successfulBuildsOnly || b.Status == BuildStatus.Success);
            if (!string.IsNullOrEmpty(tag))
            {
                builds = builds.Where(b => b.Tag == tag);
            }
            if (pr.HasValue)
            {
                builds = builds.Where(b => (b.PullRequestId != null) == pr.Value);
            }
            return builds.OrderByDescending(b => b.BuildId).FirstOrDefault();
        }

        // Deleted builds are found by id, so their queued notifications can still be sent.
        public Build GetBuild(int buildId)
        {
            return buildRepository.Get(b => b.BuildId == buildId);
        }

        public Build GetBuild(Project project, string buildVersion)
        {
            // Versions are matched exactly within the project, and deleted builds are ignored.
            return buildRepository.Get(b => b.ProjectId == project.ProjectId && b.Version == buildVersion && !b.IsDeleted);
        }

        public Build GetBuild(Project project, int buildId)
        {
            return buildRepository.Get(b => b.ProjectId == project.ProjectId && b.BuildId == buildId && !b.IsDeleted);
        }

        public Task<IList<BuildJobModel>> GetBuildJobs(int buildId)
        {
            // Goes through the id lookup, which does not filter deleted builds.
            return GetBuildJobs(GetBuild(buildId));
        }

        public async Task<IList<BuildJobModel>> GetBuildJobs(Build build)
        {
            var jobs = new List<BuildJobModel>();
            // Jobs are converted one at a time in order of their Job's creation time, so the list
            // keeps that order.
            foreach (var job in build.Jobs.OrderBy(j => j.Job.Created))
            {
                jobs.Add(await buildJobService.ToModel(job));
            }
            return jobs;
        }

        public BuildWorkerImage GetBuildWorkerImage(Account account, string imageName)
        {
            // A null or empty name selects the account's default image. A name that does not
            // resolve throws rather than falling back to the default.
            if (string.IsNullOrEmpty(imageName))
            {
                return buildWorkerImageService.GetDefaultImage(account);
            }
            var image = buildWorkerImageService.GetImage(account, imageName);
            if (image == null)
            {
                throw new BusinessLogicException("Build worker image '{0}' not found.", imageName);
            }
            return image;
        }

        // Last build cache ================================

        private static string LastBuildKeysCacheKey(int projectId)
        {
            // One cache set per project holds the keys of cached entries that depend on that
            // project's last build.
            return $"project_last_build_keys_{projectId}";
        }

        public Task AddForLastBuildInvalidation(int projectId, string cacheKey)
        {
            // Callers that cache something derived from the project's last build register its key
            // here, so LastBuildChanged can remove it later.
            return cache.SetAddAsync(LastBuildKeysCacheKey(projectId), cacheKey);
        }

        /// <summary>
        /// Drops every cached entry registered for the project's last build.
        /// </summary>
        private void LastBuildChanged(int projectId)
        {
            // Removes every registered entry and then the set itself, so the next registration
            // starts a fresh set.
            var key = LastBuildKeysCacheKey(projectId);
            cache.Remove(cache.SetGetValues(key).ToList());
            cache.Remove(key);
        }

        // Creating builds =================================

        public async Task<Build> CreateCommitBuild(Project project, string buildBranch, string commitId, bool interactive, IDictionary<string, string> environmentVariables = null)
        {
            // The provider is chosen by the project's repository type, and an unknown type throws.
            var commit = await GetSourceControlProvider(project).GetCommit(project, commitId);
            if (commit == null)
            {
                throw new BusinessLogicException("Commit {0} was not found.", commitId);
            }
            // A non-empty buildBranch overrides the commit's branch. CreateBuild still receives
            // buildBranch as given, which may be null or empty.
            commit.Branch = string.IsNullOrEmpty(buildBranch) ? commit.Branch : buildBranch;
            return await CreateBuild(project, buildBranch, commit, interactive, environmentVariables);
        }

        public async Task<Build> CreatePullRequestBuild(Project project, string pullRequestId, bool interactive, IDictionary<string, string> environmentVariables = null, int incompleteBuildId = 0)
        {
            // Unlike the GitLab path, a missing pull request throws. The build's branch is the one
            // the provider reports on the pull request commit.
            var commit = await GetSourceControlProvider(project).GetPullRequestCommit(project, pullRequestId);
            if (commit == null)
            {
                throw new BusinessLogicException("Pull request {0} was not found.", pullRequestId);
            }
            return await CreateBuild(project, commit.Branch, commit, interactive, environmentVariables, incompleteBuildId);
        }

        public async Task CreateBuildAsync(Project project, VcsCommit commit)
        {
            // The commit is kept in the cache until the build is created, so a lost message can
            // be replayed from it.
            var commitCacheKey = $"create_build_commit_{project.ProjectId}_{Guid.NewGuid():N}";
            // The key is unique per call: the project id plus a Guid in "N" format, which is 32
            // hex digits without dashes. The entry expires after one day even if the build is
            // never created.
            await cache.AddAsync(commitCacheKey, commit, TimeSpan.FromDays(1));
            // The first attempt is sent without delay.
            await SendCreateBuildAsync(project, commitCacheKey, commit, 1);
        }

        private Task SendCreateBuildAsync(Project project, string commitCacheKey, VcsCommit commit, int attempt)
        {
            // The commit travels as the message body and the cache key as a header. Retries are
            // scheduled 30 × attempt seconds ahead, so attempt 2 waits 60 s and attempt 3 waits 90
            // s; attempt 1 has no scheduled time.
            return queueService.SendMessageAsync(BuildManagerQueue, false, commit, new Dictionary<string, object>
            {
                { "Operation", "CreateBuildAsync" },
                { "ProjectId", project.ProjectId },
                { "CommitCacheKey", commitCacheKey },
                { "Attempt", attempt }
            }, null, attempt > 1 ? DateTime.UtcNow.AddSeconds(30 * attempt) : (DateTime?)null);
        }

        public async Task CreatingBuildAsync(Project project, string commitCacheKey, VcsCommit commit, int attempt)
        {
            try
            {
                // A non-interactive build on the commit's own branch.
                await CreateBuild(project, commit.Branch, commit, false);
            }
            catch (Exception ex)
            {
                // Every failure is traced with its attempt number before deciding whether to
                // retry.
                Trace.TraceError("Error creating build (projectId={0}, attempt={1}): {2}", project.ProjectId, attempt, ex);
                // With MAX_CREATE_BUILD_ATTEMPTS at 3: a failure on attempt 1 queues attempt 2, a
                // failure on attempt 2 queues attempt 3, and a failure on attempt 3 rethrows to
                // the caller.
                if (attempt >= MAX_CREATE_BUILD_ATTEMPTS)
                {
                    throw;
                }
                // The same cache key is passed on, so the cached commit is kept across retries.
                await SendCreateBuildAsync(project, commitCacheKey, commit, attempt + 1);
                return;
            }

            // The cached commit is removed only after a successful build. A null key is tolerated
            // for callers that did not cache the commit. After the final failure the entry stays
            // until it expires.
            if (commitCacheKey != null)
            {
                await cache.RemoveAsync(commitCacheKey);
            }
        }

        public Task CreateGitLabBuildAsync(Project project, string commitId, string branchName, string tagName)
        {
            // The message has no body; all inputs travel as headers and are sent without delay.
            return queueService.SendMessageAsync(BuildManagerQueue, false, null, new Dictionary<string, object>
            {
                { "Operation", "CreateGitLabBuildAsync" },
                { "ProjectId", project.ProjectId },
                { "CommitId", commitId },
                { "BranchName", branchName },
                { "TagName", tagName }
            });
        }

        public async Task CreatingGitLabBuildAsync(Project project, string commitId, string branchName, string tagName)
        {
            // A missing commit only logs a warning and returns, unlike CreateCommitBuild, which
            // throws.
            var commit = await GetSourceControlProvider(project).GetCommit(project, commitId);
            if (commit == null)
            {
                Trace.TraceWarning("GitLab commit {0} not found (projectId={1})", commitId, project.ProjectId);
                return;
            }
            // A null branchName keeps the commit's branch. Tag is always overwritten, so a null
            // tagName clears any tag the provider returned.
            commit.Branch = branchName ?? commit.Branch;
            commit.Tag = tagName;
            await CreateBuild(project, commit.Branch, commit, false);
        }

        private ISourceControlProvider GetSourceControlProvider(Project project)
        {
            // ResolveOptionalKeyed returns null, rather than throwing, when nothing is registered
            // for that key. This method turns that case into a BusinessLogicException.
            var provider = scope.ResolveOptionalKeyed<ISourceControlProvider>(project.RepositoryType);
            if (provider == null)
            {
                throw new BusinessLogicException("Unknown repository type '{0}'.", project.RepositoryType);
            }
            return provider;
        }

        // Build creation helpers ==========================

        private static string GetCommitId(VcsCommit commit, int length = int.MaxValue)
        {
            // A null commit or null id gives null. Example: a 40-character id with length 8 gives
            // its first 8 characters, and ids no longer than length are returned whole.
            var commitId = commit?.CommitId;
            return commitId != null && commitId.Length > length ? commitId.Substring(0, length) : commitId;
        }

        /// <summary>
        /// True when the commit is skipped by the configuration's branch, tag, pull request and
        /// commit rules; manual and scheduled builds are never skipped. Branch rules are applied
        /// only when the configuration was not already chosen by branch (matchFound).
        /// </summary>
        private async Task<bool> ShouldFilter(BuildConfigurationModel config, VcsCommit commit, Project project, bool interactiveOrScheduled,
            bool matchFound, string branch, string ymlFileName, string webhookDetails, string jobName = null)
        {
            if (interactiveOrScheduled)
            {
                return false;
            }

            // Null message, author and file list become empty values, so the matching below never
            // receives null.
            var message = commit.Message ?? "";
            var author = commit.AuthorName ?? "";
            var files = commit.CommitFiles ?? new List<string>();

            // A file matches if any of the patterns matches it as a glob. A new FileGlob is built
            // for every check.
            bool FileMatches(string file, IList<StringValue> patterns)
            {
                return patterns.Any(p => new FileGlob(p.Value).IsMatch(file));
            }

            // The rules are tried in order and only the first match sets the reason, so the log
            // names just one cause. With a null branch, the include rule filters the commit and
            // the exclude rule never does.
            string reason = null;
            if (matchFound && config.BranchesMode == "include" && !config.IncludeBranches.Any(b => branch != null && branch.IsMatchRegexOrString(b.Value)))
            {
                reason = $"branch \"{branch}\" is not in the list of branches to build";
            }
            else if (matchFound && config.BranchesMode == "exclude" && config.ExcludeBranches.Any(b => branch != null && branch.IsMatchRegexOrString(b.Value)))
            {
                reason = $"branch \"{branch}\" is in the list of branches not to build";
            }
            else if (config.SkipTags && !string.IsNullOrEmpty(commit.Tag))
            {
                reason = "\"Skip tags\" is checked";
            }
            else if (config.SkipNonTags && string.IsNullOrEmpty(commit.Tag))
            {
                reason = "\"Build tags only\" is checked";
            }
            else if (!string.IsNullOrEmpty(config.SkipCommitsMessage) && message.IsMatchRegexOrString(config.SkipCommitsMessage))
            {
                reason = "its message matches \"skip commits\"";
            }
            else if (!string.IsNullOrEmpty(config.SkipCommitsAuthor) && author.IsMatchRegexOrString(config.SkipCommitsAuthor))
            {
                reason = "its author matches \"skip commits\"";
            }
            else if (config.SkipCommitsFiles.Count > 0 && files.Count > 0 && files.All(f => FileMatches(f, config.SkipCommitsFiles)))
            {
                reason = "all its files match \"skip commits\"";
            }
            else if (!string.IsNullOrEmpty(config.OnlyCommitsMessage) && !message.IsMatchRegexOrString(config.OnlyCommitsMessage))
            {
                reason = "its message does not match \"only commits\"";
            }
            else if (!string.IsNullOrEmpty(config.OnlyCommitsAuthor) && !author.IsMatchRegexOrString(config.OnlyCommitsAuthor))
            {
                reason = "its author does not match \"only commits\"";
            }
            else if (config.OnlyCommitsFiles.Count > 0 && !files.Any(f => FileMatches(f, config.OnlyCommitsFiles)))
            {
                reason = "none of its files match \"only commits\"";
            }
            else if (config.SkipBranchWithPullRequests && string.IsNullOrEmpty(commit.PullRequestId) && branch != null
                && await GetSourceControlProvider(project).BranchPullRequestsExist(project, branch))
            {
                reason = "\"Skip branch with pull requests\" is checked";
            }

            if (reason == null)
            {
                return false;
            }

            // The warning shows the first 8 characters of the commit id and the job name when one
            // is given. The details hold the YAML file name followed by webhookDetails.
            eventLog.Warning(EventLogSource.Project, project.ProjectId,
                $"Commit \"{GetCommitId(commit, 8)}\" of branch \"{commit.Branch}\"{(jobName != null ? $" (job \"{jobName}\")" : "")} skipped as {reason}",
                "YAML file: " + ymlFileName + webhookDetails);
            return true;
        }

        /// <summary>
        /// A null incompleteBuild means nothing is skipped. A job is skipped only if the incomplete
        /// build has a job with the same name whose status counts as success.
        /// </summary>
        private static bool ShouldSkipRebuild(Build incompleteBuild, string jobName)
        {
            // A rebuild repeats only the jobs that did not succeed; the successful ones are copied.
            return incompleteBuild != null && incompleteBuild.Jobs.Any(j => j.Job.Name == jobName && BuildStatus.IsSuccess(j.Job.Status));
        }

        private static async Task<string> GetLandedexYmlFromHttp(string url)
        {
            // A client is created per call and disposed afterwards. Any failure, including the
            // exception GetStringAsync throws for a non-success status, is rethrown as a
            // BusinessLogicException carrying the url and the original message.
            using (var client = new HttpClient())
            {
                try
                {
                    return await client.GetStringAsync(url);
                }
                catch (Exception ex)
                {
                    throw new BusinessLogicException("Cannot download YAML configuration from {0}: {1}", url, ex.Message);
                }
            }
        }

        /// <summary>
        /// The project's custom YAML file, or else landedex.yml and then .landedex.yml, read at the
        /// built commit (the head commit of a pull request). Null content when none exists.
        /// </summary>
        private static async Task<(string YamlContent, string YamlFileName)> GetLandedexYmlFromRepo(Project project, Build build, string repositoryType, ISourceControlProvider sourceControlProvider)
        {
            // repositoryType is used only in the error message.
            if (sourceControlProvider == null)
            {
                throw new BusinessLogicException("Unknown repository type '{0}'.", repositoryType);
            }

            // A custom file name replaces both defaults, so there is no fallback to landedex.yml
            // when the custom file is absent.
            var fileNames = string.IsNullOrEmpty(project.CustomYmlName) ? new[] { "landedex.yml", ".landedex.yml" } : new[] { project.CustomYmlName };
            // The revision read is the pull request head commit if set, else the build's commit,
            // else the branch name.
            var revision = build.PullRequestHeadCommitId ?? build.CommitId ?? build.Branch;
            foreach (var fileName in fileNames)
            {
                try
                {
                    var content = await sourceControlProvider.GetFileContents(project, fileName, revision, build.PullRequestHeadRepository);
                    // Null content or ResourceNotFoundException moves on to the next name.
                    // NotImplementedException or NotSupportedException stops the search and gives
                    // (null, null). Any other exception propagates.
                    if (content != null)
                    {
                        return (content, fileName);
                    }
                }
                catch (ResourceNotFoundException)
                {
                    continue;
                }
                catch (Exception ex) when (ex is NotImplementedException || ex is NotSupportedException)
                {
                    break;
                }
            }
            return (null, null);
        }

        private static void AddVariableFromCommit(string value, BuildConfigurationModel configuration, string variableName)
        {
            // Null or empty values add nothing.
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            // The value is stored unencrypted and appended without checking for an existing
            // variable of the same name.
            configuration.EnvironmentVariables.Add(new SecurableVariable { Name = variableName, Value = new SecurableValue { Value = value, IsEncrypted = false } });
        }

        // A job's build cloud and image come from its matrix row ("build_cloud", "image"); the
        // other overrides from its variables.
        private static string GetCloudOverride(Account account, BuildConfigurationModel configuration)
        {
            // The first BuildCloud entry, or null when the list is empty.
            return configuration.BuildCloud.FirstOrDefault()?.Value;
        }

        private static string GetImageOverride(Account account, BuildConfigurationModel configuration)
        {
            // The first OperatingSystem entry, or null when the list is empty.
            return configuration.OperatingSystem.FirstOrDefault()?.Value;
        }

        private static string GetBackupCloudOverride(Account account, BuildConfigurationModel configuration)
        {
            // Each of these three overrides is the value of the named build variable in the
            // configuration.
            return GetBuildJobVariable(LANDEDEX_BACKUP_CLOUD_VARIABLE, configuration);
        }

        private static string GetCacheOverride(Account account, BuildConfigurationModel configuration)
        {
            return GetBuildJobVariable(LANDEDEX_BUILD_CACHE_VARIABLE, configuration);
        }

        private static string GetArtifactStorageOverride(Account account, BuildConfigurationModel configuration)
        {
            return GetBuildJobVariable(LANDEDEX_ARTIFACT_STORAGE_VARIABLE, configuration);
        }

        // Jobs ============================================

        public async Task DequeueBuildJob(int accountId)
        {
            // Tasks that TryScheduleBuilds adds are awaited only after the lock is released, so
            // the lock covers the scheduling decisions and not that follow-up work.
            var tasks = new List<Task>();
            await cache.RunWithDistributedLockAsync(GetAccountJobsMutex(accountId), async () =>
            {
                // The account is read inside the lock; if it no longer exists, nothing is
                // scheduled.
                var account = accountRepository.Get(a => a.AccountId == accountId);
                if (account == null)
                {
                    return;
                }

                // A null quota is treated as an unlimited queue length (int.MaxValue).
                var queueLength = accountQuotasService.GetAccountQuotas(account).BuildJobsQueueLength ?? int.MaxValue;
                await TryScheduleBuilds(accountId, account, account.Plan, queueLength, tasks);
            });
            await Task.WhenAll(tasks);
        }

        public async Task<BuildJobContextModel> GetBuildWorkerJob(string workerId)
        {
            // The worker id identifies a cloud job, and an unknown worker throws
            // ResourceNotFoundException.
            var cloudJob = buildCloudJobRepository.Get(j => j.WorkerId == workerId);
            if (cloudJob == null)
            {
                throw new ResourceNotFoundException("Build worker {0} does not exist.", workerId);
            }

            var job = cloudJob.BuildJob;
            // A completed job gives null, so a worker that asks again after completion receives no
            // work.
            if (BuildStatus.IsCompleted(job.Job.Status))
            {
                return null;
            }

            var build = job.Build;
            var project = build.Project;
            var account = project.Account;
            // Clone settings may be null; the fields below that read them then become null.
            var cloneSettings = await GetSourceControlProvider(project).GetCloneSettings(job);

            // The commit message is split into title and extended text, as in UpdateListModel. The
            // SSH key is decrypted only when the clone settings require SSH and the project has a
            // deploy key. The project feed is the project's first NuGet feed, and the account feed
            // is the first account feed with no ProjectId. The cache size comes from the account's
            // plan.
            return new BuildJobContextModel
            {
                ApplicationUrl = systemSettings.GetGeneralSettings().ApplicationUrl,
                AccountName = account.Name,
                ProjectId = project.ProjectId,
                ProjectName = project.Name,
                ProjectSlug = project.Slug,
                BuildId = build.BuildId,
                BuildNumber = build.BuildNumber,
                BuildVersion = build.Version,
                RepositoryProvider = project.RepositoryType,
                RepositoryScm = project.RepositoryScm,
                RepositoryName = project.RepositoryName,
                IsPrivateRepository = project.IsPrivateRepository,
                RepositoryBranch = build.Branch,
                RepositoryTag = build.Tag,
                RepositoryCommitId = build.CommitId,
                RepositoryCommitAuthorName = build.AuthorName,
                RepositoryCommitAuthorEmail = build.AuthorEmail,
                RepositoryCommitTimestamp = build.Committed,
                RepositoryCommitMessage = GetBuildBriefMessage(build.Message),
                RepositoryCommitMessageExtended = GetBuildExtendedMessage(build.Message),
                RepositoryCloneUrl = cloneSettings?.CloneUrl,
                RepositorySshPrivateKey = cloneSettings != null && cloneSettings.RequireSsh && project.RepositoryDeployKey != null
                    ? encryptionService.Decrypt(project.RepositoryDeployKey.PrivateKey) : null,
                RepositoryUsername = cloneSettings?.Username,
                RepositoryPassword = cloneSettings?.Password,
                NuGetProjectFeedId = project.NuGetFeeds.FirstOrDefault()?.FeedId,
                NuGetAccountFeedId = account.NuGetFeeds.FirstOrDefault(f => f.ProjectId == null)?.FeedId,
                PullRequestId = build.PullRequestId,
                PullRequestName = build.PullRequestName,
                PullRequestHeadCommitId = build.PullRequestHeadCommitId,
                PullRequestHeadRepository = build.PullRequestHeadRepository,
                PullRequestHeadBranch = build.PullRequestHeadBranch,
                PullRequestHeadRepositoryCloneUrl = cloneSettings?.PrCloneUrl,
                EnableDeploymentInPullRequests = project.EnableDeploymentInPullRequests,
                SaveBuildCacheInPullRequests = project.SaveBuildCacheInPullRequests,
                JobId = job.JobId,
                JobName = job.Job.Name,
                ArtifactStorageType = cloudJob.ArtifactStorage?.StorageType,
                BuildCacheType = cloudJob.BuildCache?.CacheType,
                BuildCacheSize = account.Plan.BuildCacheSize,
                JobConfiguration = await buildJobService.GetBuildJobConfiguration(job)
            };
        }

        public async Task CompleteWorkerJob(string jobId, string status)
        {
            // An unknown job id is ignored. The lock is taken for the account that owns the job's
            // project.
            var job = buildJobService.GetJob(jobId);
            if (job == null)
            {
                return;
            }
            await cache.RunWithDistributedLockAsync(GetAccountJobsMutex(job.Build.Project.AccountId), () => CompleteBuildJob(job, status));
        }

        /// <summary>
        /// Completes the job and, when it was the last one, its build. Callers hold the account's
        /// jobs mutex.
        /// </summary>
        public Task<IList<string>> CompleteBuildJob(BuildJob job, string status, string message = null)
        {
            // Passes the job's build together with the job. CancelBuild calls CompleteBuild with a
            // null job to finish the whole build.
            return CompleteBuild(job.Build, job, status, message);
        }

        public async Task CancelTimeoutBuildJob(int accountId, string jobId, string reason)
        {
            await cache.RunWithDistributedLockAsync(GetAccountJobsMutex(accountId), async () =>
            {
                var job = buildJobService.GetJob(jobId);
                // The job is read inside the lock. A missing job, a job of another account, or one
                // already completed is left alone, so repeated timeout messages change nothing.
                if (job == null || job.Build.Project.AccountId != accountId || BuildStatus.IsCompleted(job.Job.Status))
                {
                    return;
                }
                await CompleteBuildJob(job, BuildStatus.Cancelled, reason);
            });
        }

        public async Task CancelBuild(Build build, string reason, bool interactive)
        {
            await cache.RunWithDistributedLockAsync(GetAccountJobsMutex(build.Project.AccountId), async () =>
            {
                // Reloaded inside the lock so the status check sees changes made by others who
                // held the same lock.
                buildRepository.Reload(build);
                if (BuildStatus.IsCompleted(build.Status))
                {
                    // An interactive cancel of a completed build throws so the user sees an error;
                    // a non-interactive one returns quietly.
                    if (interactive)
                    {
                        throw new BusinessLogicException("Build {0} has already completed.", build.Version);
                    }
                    return;
                }
                await CompleteBuild(build, null, BuildStatus.Cancelled, reason);
            });

            // Logged after the lock is released. For an interactive cancel, the user id is
            // embedded in a user-details tag.
            eventLog.Info(EventLogSource.Build, build.ProjectId, interactive
                ? $"Build version {build.Version} cancelled by <user-details id=\"{securityContext.User.UserId}\"></user-details>"
                : $"Build version {build.Version} cancelled", reason);
        }

        public Task CancelPullRequestBuilds(Project project, string pullRequestId)
        {
            // The cancellation is queued with the project and pull request ids as headers.
            return queueService.SendMessageAsync(BuildManagerQueue, false, null, new Dictionary<string, object>
            {
                { "Operation", "CancellingPullRequestBuilds" },
                { "ProjectId", project.ProjectId },
                { "PullRequestId", pullRequestId }
            });
        }

        public async Task CancellingPullRequestBuilds(int projectId, string pullRequestId)
        {
            // Matches every status other than Success, Failed and Cancelled. Each build is
            // cancelled in turn, and each CancelBuild takes the account lock on its own.
            var builds = buildRepository.GetMany(b => b.ProjectId == projectId && b.PullRequestId == pullRequestId && !b.IsDeleted
                && b.Status != BuildStatus.Success && b.Status != BuildStatus.Failed && b.Status != BuildStatus.Cancelled).ToList();
            foreach (var build in builds)
            {
                await CancelBuild(build, $"A new commit was pushed to pull request #{pullRequestId}.", false);
            }
        }

        /// <summary>
        /// Cancels the project's earlier unfinished builds of the same pull request, or of the same
        /// branch for a branch build; running builds are kept when the project says so.
        /// </summary>
        public async Task CancellingRollingBuilds(int buildId)
        {
            // The id lookup includes deleted builds; a missing build does nothing.
            var build = GetBuild(buildId);
            if (build == null)
            {
                return;
            }

            // Only builds with a lower id are affected. A pull request build matches the same pull
            // request id, and a branch build matches builds on the same branch that have no pull
            // request. Queued builds are always cancelled; Starting and Running builds are
            // cancelled only when keepRunning is false. Example: with build 10 running, 11 queued
            // and a new build 12 on the same branch, keepRunning true cancels 11, and false
            // cancels both.
            var keepRunning = build.Project.RollingBuildsDoNotCancelRunningBuilds;
            var builds = buildRepository.GetMany(b => b.ProjectId == build.ProjectId && b.BuildId < build.BuildId && !b.IsDeleted
                    && (build.PullRequestId != null ? b.PullRequestId == build.PullRequestId : b.PullRequestId == null && b.Branch == build.Branch)
                    && (b.Status == BuildStatus.Queued || !keepRunning && (b.Status == BuildStatus.Starting || b.Status == BuildStatus.Running)))
                .ToList();
            foreach (var rolled in builds)
            {
                // Each CancelBuild reloads the build under the lock and, because it is
                // non-interactive, returns without error if the build completed in the meantime.
                await CancelBuild(rolled, $"Build cancelled by rolling build {build.Version}.", false);
            }
        }
    }
}
