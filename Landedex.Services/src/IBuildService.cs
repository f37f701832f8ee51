using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Services;

/// <summary>
/// Build creation, lookup, cancellation, job scheduling and notifications.
/// </summary>
public interface IBuildService
{
    /// <summary> Returns BuildListModel or throws an exception in case of invalid input </summary>
    BuildModel ToListModel(Build build);

    /// <summary> Transform Build entity to Build object smart enough to be transformed to XML </summary>
    void UpdateListModel(BuildModel model);

    /// <summary> Returns Build model or throws an exception in case of invalid input </summary>
    BuildModel ToModel(Build build);

    /// <summary>
    /// Return build brief message. For known VCS it splits entire log message and returns
    /// first/title.
    /// </summary>
    string GetBuildBriefMessage(string fullMessage);

    /// <summary>
    /// Return build log message brief details. For known VCS it splits entire log message and returns
    /// the rest/description.
    /// </summary>
    string GetBuildExtendedMessage(string fullMessage);

    /// <summary> Get list of builds for specified project and branch </summary>
    /// <param name="account">Build owner</param>
    /// <returns>Builds ordered by id</returns>
    IQueryable<Build> GetAllBuilds(Account account);

    /// <summary> Get list of builds for specified project Can be filtered by branch
    /// and/or paginated by start build id and number of records </summary>
    /// <returns>Builds ordered by start date</returns>
    IList<Build> GetBuilds(
        Project project,
        string branch,
        int? startBuildId,
        int recordsNumber,
        bool? includeJobs = false);

    /// <summary>
    /// Both paging arguments are optional here, unlike GetBuilds, which requires a record count.
    /// </summary>
    IList<BuildDeploymentModel> GetDeployableBuilds(
        Project project,
        int? startBuildId = null,
        int? recordsNumber = null);

    Build GetPreviousBuild(Build build);

    /// <summary>
    /// Pull request builds are excluded unless includePRs is set.
    /// </summary>
    Build GetLastBuild(Project project, string branch, bool includePRs = false);
    /// <summary>
    /// Only successful builds are returned by default; pr null means pull request builds are not
    /// filtered either way.
    /// </summary>
    Build GetLastSuccessfulBuild(Project project, string branch, string tag, bool successfulBuildsOnly = true, bool? pr = null);

    Build GetBuild(int buildId);
    Build GetBuild(Project project, string buildVersion);
    Build GetBuild(Project project, int buildId);

    Task<IList<BuildJobModel>> GetBuildJobs(int buildId);
    Task<IList<BuildJobModel>> GetBuildJobs(Build build);

    /// <summary>
    /// Mark last build (for specific branch) as invalid, so last build state requests are not served from the
    /// same project artifact. It's needed when build is canceled.
    /// </summary>
    Task AddForLastBuildInvalidation(int projectId, string cacheKey);

    /// <summary>
    /// Builds from a branch and a commit id; the environment variables are optional extras for the
    /// build.
    /// </summary>
    Task<Build> CreateCommitBuild(
        Project project,
        string buildBranch,
        string commitId,
        bool interactive,
        IDictionary<string, string> environmentVariables = null);
    /// <summary>
    /// A nonzero incompleteBuildId refers to an existing build; the default of 0 means none.
    /// </summary>
    Task<Build> CreatePullRequestBuild(
        Project project,
        string pullRequestId,
        bool interactive,
        IDictionary<string, string> environmentVariables = null,
        int incompleteBuildId = 0);
    /// <summary>
    /// General form taking a resolved commit object instead of an id.
    /// </summary>
    Task<Build> CreateBuild(
        Project project,
        string buildBranch,
        VcsCommit commit,
        bool interactive,
        IDictionary<string, string> environmentVariables = null,
        int incompleteBuildId = 0);

    /// <summary> Cancel running build and all its jobs </summary>
    /// <param name="build">Build</param>
    /// <param name="interactive">If cancellation was issued from UI, false if it is automatically initiated (e.g. when number of builds per 24 hour exceeded)</param>
    Task CancelBuild(Build build, string reason, bool interactive);

    /// <summary>
    /// Public delete; DeleteBuildInternal takes a flag set when the whole project is being deleted.
    /// </summary>
    Task DeleteBuildAsync(Build build);
    Task DeleteBuildInternal(Build build, bool projectDeleting = false);

    /// <summary>
    /// Queues [CreatingGitLabBuildAsync] to exec outside any existing transaction context to avoid primary key violations.
    /// https://ravendb.net/docs/article-page/latest/csharp/server/extending/tasks
    /// </summary>
    Task CreateGitLabBuildAsync(Project project, string commitId, string branchName, string tagName);

    /// <summary>
    /// Creates a new build outside any existing transaction context to avoid primary key violations.
    /// https://ravendb.net/docs/article-page/latest/csharp/server/extending/tasks
    /// </summary>
    Task CreatingGitLabBuildAsync(
        Project project,
        string commitId,
        string branchName,
        string tagName);

    /// <summary>
    /// Has no attempt count, unlike CreatingBuildAsync.
    /// </summary>
    Task CreateBuildAsync(Project project, VcsCommit commit);

    /// <summary>
    /// Creates a new build outside any existing transaction context to avoid primary key violations.
    /// https://ravendb.net/docs/article-page/latest/csharp/server/extending/tasks
    /// </summary>
    Task CreatingBuildAsync(Project project, string commitCacheKey, VcsCommit commit, int attempt);

    /// <summary>Dequeue first build job in order to start processing it by build worker.</summary>
    Task DequeueBuildJob(int accountId);

    /// <summary>Provision new cloud worker in event of build manager request.</summary>
    Task ProvisionCloudWorker(string workerId);

    /// <summary>Decommission (remove) existing cloud worker in event of build manager request.</summary>
    Task DecommissionCloudWorker(string jobId, string workerId, int buildCloudId);
    /// <summary>
    /// Addressed by account and worker id, like the other scheduling calls that take an account id.
    /// </summary>
    Task SwitchFailingCloudWorker(int accountId, string workerId);
    /// <summary>
    /// Schedules an existing job again by account and job id.
    /// </summary>
    Task ReScheduleJob(int accountId, string jobId);

    /// <summary> Return build job for specified build worker </summary>
    /// <param name="workerId">DNS-compatible worker name</param>
    /// <returns>Build job id or null if no job is available</returns>
    /// <exception cref="ClusterException">If worker does not exist</exception>
    Task<BuildJobContextModel> GetBuildWorkerJob(string workerId);

    /// <summary> This method initiates build on the remote build worker </summary>
    Task RunWorkerJob(string jobId);

    /// <summary> Complete build job initiated by build worker </summary>
    /// <param name="status">Leased if job was eventually initiated, Cancelling or Cancelled if job was cancelled</param>
    Task CompleteWorkerJob(string jobId, string status);

    /// <summary>Complete build job initiated with the specified status and exception message (if any).</summary>
    /// <exception cref="ClusterException">If build was not found</exception>
    /// <exception cref="ClusterException">If job does not match build</exception>
    Task<IList<string>> CompleteBuildJob(BuildJob job, string status, string message = null);

    /// <summary>Timeout running job</summary>
    Task CancelTimeoutBuildJob(int accountId, string jobId, string reason);

    /// <summary>
    /// Cancel pull request builds for the specified pull request.
    /// Should be called before a commit is pushed to a pull request.
    /// </summary>
    Task CancelPullRequestBuilds(Project project, string pullRequestId);

    /// <summary>
    /// Queues [CancellingPullRequestBuilds] to exec outside any existing transaction context to avoid primary key violations.
    /// https://ravendb.net/docs/article-page/latest/csharp/server/extending/tasks
    /// </summary>
    Task CancellingPullRequestBuilds(int projectId, string pullRequestId);

    /// <summary>
    /// Queues [CancellingRollingBuilds] to exec outside any existing transaction context to avoid primary key violations.
    /// https://ravendb.net/docs/article-page/latest/csharp/server/extending/tasks
    /// </summary>
    Task CancellingRollingBuilds(int buildId);

    /// <summary>
    /// Stop build job (possibly in Queued/Started/Deploying stages),
    /// update build job status, stop build and its jobs if all jobs are stopped,
    /// send build notification.
    /// </summary>
    Task FinishBuildJob(string jobId);

    /// <summary>Send notifications to all notification targets specified in landedex.yml</summary>
    Task SendBuildNotifications(int buildId);

    /// <summary>
    /// Builds the template data used to render build notifications for an account.
    /// </summary>
    Task<BuildNotificationTemplateData> GetBuildNotificationData(Account account, Build build);

    Task<BuildJobNotificationTemplateData> GetBuildJobNotificationData(Account account, BuildJob job);

    /// <summary>
    ///  Update build name and/or version if build name format does not contain {build} macros
    ///  and build was not deployed to any environment
    /// </summary>
    Task<Build> UpdateBuildDetails(Build build, UpdateBuildDetailsRequest details);

    /// <summary>
    /// Resolves a worker image by name within the account's scope.
    /// </summary>
    BuildWorkerImage GetBuildWorkerImage(Account account, string imageName);
}
