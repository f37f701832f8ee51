/*
 * Connects accounts to a self-hosted GitLab server and provides repository, commit, webhook, clone
 * and commit-status operations on it. Credentials are stored as JSON in the account's
 * GitLabEnterpriseAuthorizationJson: the server URL, the access token in encrypted form, a
 * timestamp and an SSL-skip flag. UpdateAuthorization writes that record, and
 * GetAuthorizationInternal reads it back and decrypts the token. The repository, project, commit
 * and status operations get a client through GetApi, which builds a new GitLabApi from the stored
 * record on each call and throws ForbiddenException when no token is stored. GetCloneSettings
 * reads the record directly.
 */
using Landedex.Entities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Diagnostics;
using System.Threading.Tasks;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Vcs.GitLab;

namespace Landedex.Services
{
    public class GitLabEnterpriseService : IGitLabEnterpriseService, IGitLabApiService, ISourceControlProvider
    {
        /// <summary>
        /// Injected collaborators. The encryption service protects the stored token, the unit of
        /// work persists account changes, the project utility supplies the webhook URL, the build
        /// job service supplies clone depth and the template service renders status context names.
        /// </summary>
        IEncryptionService encryptionService;
        IApplicationSettings appSettings;
        ISystemSettingsService systemSettings;
        IUnitOfWork unitOfWork;
        ICacheService cache;
        IAccountRepository accountRepository;
        IProjectUtilityService projectUtility;
        IBuildJobService buildJobService;
        ITemplateService templateService;

        public GitLabEnterpriseService(IEncryptionService encryptionService, IApplicationSettings settings, ISystemSettingsService systemSettings, IUnitOfWork unitOfWork, ICacheService cache, IAccountRepository accountRepository, IProjectUtilityService projectUtility, IBuildJobService buildJobService, ITemplateService templateService)
        {
            this.encryptionService = encryptionService;
            this.appSettings = settings;
            this.systemSettings = systemSettings;
            this.unitOfWork = unitOfWork;
            this.cache = cache;
            this.accountRepository = accountRepository;
            this.projectUtility = projectUtility;
            this.buildJobService = buildJobService;
            this.templateService = templateService;
        }

        /// <summary>
        /// Checks that the stored credentials work by fetching the authenticated user through
        /// GetApi. Any failure is caught and returns a default-constructed VcsAuthorization instead
        /// of propagating. This includes the ForbiddenException that GetApi throws when no token is
        /// stored, and any API error from GetUser.
        /// </summary>
        public async Task<VcsAuthorization> GetAuthorizationDetails(Account account)
        {
            try
            {
                var authorization = GetAuthorization(account);
                var user = await GetApi(account).GetUser();
                return new VcsAuthorization
                {
                    Enabled = true,
                    Url = authorization.Url,
                    UserName = user.Username,
                    Timestamp = authorization.Timestamp
                };
            }
            catch
            {
                return new VcsAuthorization();
            }
        }

        /// <summary>
        /// Clears the stored record and commits. After that, GetAuthorizationInternal returns an
        /// empty authorization, and GetApi throws ForbiddenException until UpdateAuthorization runs
        /// again.
        /// </summary>
        public Task RevokeAuthorization(Account account)
        {
            account.GitLabEnterpriseAuthorizationJson = null;
            unitOfWork.Commit();
            return Task.FromResult(0);
        }

        /// <summary>
        /// Returns an empty authorization instead of throwing when none is stored. Callers that
        /// need a token check AccessToken themselves, as GetApi does.
        /// </summary>
        public GitLabEnterpriseAuthorization GetAuthorization(Account account)
        {
            return GetAuthorizationInternal(account);
        }

        GitLabEnterpriseAuthorization GetAuthorizationInternal(Account account)
        {
            GitLabEnterpriseAuthorization authorization;
            var json = account.GitLabEnterpriseAuthorizationJson;
            if (json != null)
            {
                authorization = JsonConvert.DeserializeObject<GitLabEnterpriseAuthorization>(json);
                // The token is stored encrypted inside the JSON, so the returned object holds it
                // decrypted. UpdateAuthorization encrypts it again before storing.
                authorization.AccessToken = encryptionService.Decrypt(authorization.AccessToken);

                return authorization;
            }
            else
            {
                return new GitLabEnterpriseAuthorization();
            }
        }

        public void UpdateAuthorization(Account account, string url, string accessToken, bool skipSslCheck)
        {
            // Replaces the whole stored record and encrypts only the access token. The URL, SSL
            // flag and UTC timestamp stay readable, and GetAuthorizationDetails reports that
            // timestamp.
            var authorization = new GitLabEnterpriseAuthorization
            {
                Url = url,
                AccessToken = encryptionService.Encrypt(accessToken),
                Timestamp = DateTime.UtcNow,
                SkipSslCheck = skipSslCheck
            };

            account.GitLabEnterpriseAuthorizationJson = JsonConvert.SerializeObject(authorization);
            unitOfWork.Commit();
        }

        public Task<VcsRepository> GetRepository(Account account, string repositoryName)
        {
            return GetApi(account).GetRepository(repositoryName);
        }

        public Task<IList<VcsRepository>> GetRepositories(Account account)
        {
            return GetApi(account).GetRepositories();
        }

        public Task<IList<VcsRepository>> GetChildRepositories(Account account, string parentRepositoryName)
        {
            throw new NotImplementedException();
        }

        public async Task AddProject(Project project)
        {
            // If the account has no token, GetApi throws before anything changes. An error from
            // GetRepository is not wrapped, because that call sits outside the try block.
            var api = GetApi(project.Account);

            var repository = await api.GetRepository(project.RepositoryName);
            project.IsPrivateRepository = repository.IsPrivate;
            project.RepositoryBranch = repository.MasterBranch;
            project.RepositoryScm = repository.ScmType;

            try
            {
                await api.AddWebHook(project.RepositoryName, projectUtility.GetWebhookUrl(project));
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Error adding web hook to {0} GitLab repository: {1}", project.RepositoryName, ex);
                // The full exception is traced, but only its message goes into the
                // BusinessLogicException. The repository details above are already set on the
                // project at this point.
                throw new BusinessLogicException("Error adding webhook to GitLab repository: {0}", ex.Message);
            }
        }

        public async Task RemoveProject(Project project)
        {
            var api = GetApi(project.Account);

            try
            {
                // Finds the hook whose URL equals the project's webhook URL, ignoring case. If two
                // hooks match, SingleOrDefault throws. That error, like any API error here, is
                // only traced, so hook lookup or deletion never fails the removal.
                var webHook = (await api.GetWebHooks(project.RepositoryName)).SingleOrDefault(h => h.Url.Equals(projectUtility.GetWebhookUrl(project), StringComparison.InvariantCultureIgnoreCase));
                if (webHook != null)
                    await api.DeleteWebHook(project.RepositoryName, webHook.Id);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error deleting web hook from {0} GitLab repository: {1}", project.RepositoryName, ex);
            }
        }

        public Task<VcsCommit> GetCommit(Project project, string commitId)
        {
            return GetApi(project.Account).GetCommit(project.RepositoryName, commitId, false);
        }

        public Task<VcsCommit> GetLastCommit(Project project, string branchName)
        {
            return GetApi(project.Account).GetLastCommit(project.RepositoryName, branchName);
        }

        public Task<VcsCommit> GetPullRequestCommit(Project project, string pullRequestId)
        {
            return GetApi(project.Account).GetPullRequest(project.RepositoryName, pullRequestId);
        }

        public Task<bool> BranchPullRequestsExist(Project project, string headBranch)
        {
            return GetApi(project.Account).BranchPullRequestsExist(project.RepositoryName, headBranch);
        }

        public Task<string> GetFileContents(Project project, string fileName, string rev, string pullRequestHeadRepository)
        {
            var api = GetApi(project.Account);
            // A fork pull request reads the file from its head repository. A null, empty or
            // whitespace name falls back to the project's repository.
            var repository = String.IsNullOrWhiteSpace(pullRequestHeadRepository) ? project.RepositoryName : pullRequestHeadRepository;
            return api.GetFileContents(repository, fileName, rev);
        }

        public async Task<RepositoryCloneSettings> GetCloneSettings(BuildJob job)
        {
            var cloneSettings = new RepositoryCloneSettings();

            var build = job.Build;
            var project = build.Project;

            // check build configuration
            var buildConfig = await buildJobService.GetBuildJobConfiguration(job, true);

            // clone URL
            cloneSettings.CloneUrl = new Uri(new Uri(GetAuthorization(project.Account).Url), project.RepositoryName + ".git").ToString();

            // allow cloning PR from its original repository
            if (build.PullRequestId != null && build.PullRequestHeadRepository != null)
            {
                // Both clone URLs use Uri relative resolution against the stored server URL. A
                // base path ending in a slash keeps its last segment: /gitlab/ plus group/repo
                // gives /gitlab/group/repo.git. Without the trailing slash that segment is
                // dropped: /gitlab plus group/repo gives /group/repo.git. The pull request URL is
                // set only when both PullRequestId and PullRequestHeadRepository are non-null.
                cloneSettings.PrCloneUrl = new Uri(new Uri(GetAuthorization(project.Account).Url), build.PullRequestHeadRepository + ".git").ToString();
            }

            // authentication
            if (project.IsPrivateRepository)
            {
                var authorization = GetAuthorization(project.Account);
                // Private repositories clone over HTTPS with the fixed user name oauth2 and the
                // decrypted token as password. Public repositories get no credentials.
                cloneSettings.Username = "oauth2";
                cloneSettings.Password = authorization.AccessToken;
            }

            // shallow cloning
            var isShallowClone = buildConfig.CloneDepth.HasValue && buildConfig.CloneDepth.Value > 0;
            if (isShallowClone)
            {
                // Only a depth above zero counts. It is appended to CloneUrl after a semicolon, so
                // depth 50 turns group/repo.git into group/repo.git;50. PrCloneUrl does not get
                // the suffix.
                cloneSettings.CloneUrl += ";" + buildConfig.CloneDepth.Value;
            }

            return cloneSettings;
        }

        public async Task SetCommitStatus(Build build, string buildUrl, string state, string description, CommitStatusTemplateData commitStatusTemplateData, string pullRequestHeadRepository)
        {
            var context = build.Project.CommitStatusContextName;
            // The context name is treated as a template only when it is non-empty and template
            // data is supplied. Otherwise it is passed unchanged, possibly null.
            if (!String.IsNullOrEmpty(context) && commitStatusTemplateData != null)
            {
                context = await templateService.Render(context, commitStatusTemplateData);
            }

            var api = GetApi(build.Project.Account);
            var repository = String.IsNullOrWhiteSpace(pullRequestHeadRepository) ? build.Project.RepositoryName : pullRequestHeadRepository;
            // Pull request builds report on the head commit, and on the head repository when one
            // is given. The flag is true whenever PullRequestId is non-empty.
            await api.CreateCommitStatus(repository, build.PullRequestHeadCommitId ?? build.CommitId, state, buildUrl, description, !String.IsNullOrEmpty(build.PullRequestId), context);
        }

        public IGitLabApi GetApi(Account account)
        {
            var auth = GetAuthorization(account);
            // A client is built from the stored URL, token and SSL flag on every call, so a change
            // made by UpdateAuthorization applies to the next call.
            if (auth.AccessToken == null)
                throw new ForbiddenException("GitLab Enterprise authorization required.");

            return new GitLabApi(auth.Url, auth.AccessToken, auth.SkipSslCheck);
        }
    }
}
