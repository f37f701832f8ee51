/*
 * Connects accounts to a Gitea server using a personal access token kept as encrypted JSON on the
 * account. GetApi is the gate for every server call: it reads and decrypts the stored record,
 * throws ForbiddenException when there is no token, and builds a client from the record's URL,
 * token and SSL flag. Repository, commit, pull request and file queries pass straight through that
 * client. AddProject, RemoveProject, GetCloneSettings and SetCommitStatus combine it with project
 * and build data for webhooks, clone URLs and commit statuses. Saving and revoking only rewrite
 * the account's JSON and commit the unit of work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Utilities;
using Landedex.Vcs.Gitea;
using Newtonsoft.Json;
using System.Diagnostics;

namespace Landedex.Services
{
    public class GiteaService : IGiteaService, ISourceControlProvider
    {
        private IEncryptionService encryptionService;
        private IApplicationSettings appSettings;
        private ISystemSettingsService systemSettings;
        private IUnitOfWork unitOfWork;
        private ICacheService cache;
        private IAccountRepository accountRepository;
        private IProjectUtilityService projectUtility;
        private IBuildJobService buildJobService;
        private ITemplateService templateService;

        public GiteaService(IEncryptionService encryptionService, IApplicationSettings settings, ISystemSettingsService systemSettings, IUnitOfWork unitOfWork, ICacheService cache, IAccountRepository accountRepository, IProjectUtilityService projectUtility, IBuildJobService buildJobService, ITemplateService templateService)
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
        /// Success is confirmed by fetching the current user. Any failure, including a missing
        /// token thrown by GetApi, gives an empty VcsAuthorization instead of an exception.
        /// </summary>
        public async Task<VcsAuthorization> GetAuthorizationDetails(Account account)
        {
            try
            {
                var authorization = GetAuthorization(account);
                var api = GetApi(account);
                var user = await api.GetUser();

                return new VcsAuthorization
                {
                    Enabled = true,
                    Url = authorization.Url,
                    UserName = user.Username,
                    Timestamp = authorization.Timestamp,
                };
            }
            catch
            {
                return new VcsAuthorization();
            }
        }

        /// <summary>
        /// Only clears the stored record; nothing is sent to the Gitea server.
        /// </summary>
        public Task RevokeAuthorization(Account account)
        {
            account.GiteaAuthorizationJson = null;
            unitOfWork.Commit();

            return Task.FromResult(0);
        }

        /// <summary>
        /// Never returns null: an account with no stored JSON gets an empty record, so token
        /// presence is checked in GetApi instead.
        /// </summary>
        public GiteaAuthorization GetAuthorization(Account account)
        {
            var settings = GetAuthorizationInternal(account);

            return settings;
        }

        private GiteaAuthorization GetAuthorizationInternal(Account account)
        {
            var giteaAuthorizationJson = account.GiteaAuthorizationJson;
            if (giteaAuthorizationJson != null)
            {
                var authorization = JsonConvert.DeserializeObject<GiteaAuthorization>(giteaAuthorizationJson);
                authorization.AccessToken = encryptionService.Decrypt(authorization.AccessToken);

                return authorization;
            }

            return new GiteaAuthorization();
        }

        /// <summary>
        /// Replaces the whole record. The token is encrypted before serialization, the timestamp is
        /// set to now and the URL is stored as given.
        /// </summary>
        public void UpdateAuthorization(Account account, string url, string accessToken, bool skipSslCheck)
        {
            var authorization = new GiteaAuthorization
            {
                Url = url,
                AccessToken = encryptionService.Encrypt(accessToken),
                Timestamp = DateTime.UtcNow,
                SkipSslCheck = skipSslCheck
            };

            account.GiteaAuthorizationJson = JsonConvert.SerializeObject(authorization);
            unitOfWork.Commit();
        }

        public Task<VcsRepository> GetRepository(Account account, string repositoryName)
        {
            var api = GetApi(account);

            return api.GetRepository(repositoryName);
        }

        public Task<IList<VcsRepository>> GetRepositories(Account account)
        {
            var api = GetApi(account);

            return api.GetRepositories();
        }

        public Task<IList<VcsRepository>> GetChildRepositories(Account account, string parentRepositoryName)
        {
            throw new NotImplementedException();
        }

        public async Task AddProject(Project project)
        {
            var api = GetApi(project.Account);
            // Repository metadata is copied onto the project before the webhook is added, so those
            // fields are already set even if the webhook call fails.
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
                Trace.TraceWarning("Error adding web hook to {0} Gitea repository: {1}", project.RepositoryName, ex);
                // The failure is logged and rethrown as a BusinessLogicException carrying the
                // server's message.
                throw new BusinessLogicException("Error adding webhook to Gitea repository: {0}", ex.Message);
            }
        }

        public async Task RemoveProject(Project project)
        {
            var api = GetApi(project.Account);

            try
            {
                var hooks = await api.GetWebHooks(project.RepositoryName);
                // The hook is found by a case-insensitive match on this project's webhook URL.
                // SingleOrDefault throws when more than one hook matches. That error, like any
                // other, is only logged, so removal never fails.
                var hook = hooks.SingleOrDefault(h => h.Url.Equals(projectUtility.GetWebhookUrl(project), StringComparison.InvariantCultureIgnoreCase));
                if (hook != null)
                {
                    await api.DeleteWebHook(project.RepositoryName, hook.Id);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error deleting web hook from {0} Gitea repository: {1}", project.RepositoryName, ex);
            }
        }

        public Task<VcsCommit> GetCommit(Project project, string commitId)
        {
            var api = GetApi(project.Account);

            return api.GetCommit(project.RepositoryName, commitId);
        }

        public Task<VcsCommit> GetLastCommit(Project project, string branchName)
        {
            var api = GetApi(project.Account);
            return api.GetLastCommit(project.RepositoryName, branchName);
        }

        public Task<VcsCommit> GetPullRequestCommit(Project project, string pullRequestId)
        {
            var api = GetApi(project.Account);
            return api.GetPullRequest(project.RepositoryName, pullRequestId);
        }

        public Task<bool> BranchPullRequestsExist(Project project, string headBranch)
        {
            var api = GetApi(project.Account);
            return api.BranchPullRequestsExist(project.RepositoryName, headBranch);
        }

        public Task<string> GetFileContents(Project project, string fileName, string rev, string pullRequestHeadRepository)
        {
            var api = GetApi(project.Account);
            // For pull requests from another repository, the file is read from the head repository
            // instead of the project's own.
            var repositoryName = string.IsNullOrWhiteSpace(pullRequestHeadRepository) ? project.RepositoryName : pullRequestHeadRepository;

            return api.GetFileContents(repositoryName, fileName, rev);
        }

        public async Task<RepositoryCloneSettings> GetCloneSettings(BuildJob job)
        {
            var cloneSettings = new RepositoryCloneSettings();
            var build = job.Build;
            var project = build.Project;
            var authorization = GetAuthorization(project.Account);

            var buildConfig = await buildJobService.GetBuildJobConfiguration(job, true);

            // Uses Uri relative resolution: the repository path replaces the last segment of the
            // server URL unless that URL ends with '/'. A server under a sub-path therefore needs
            // the trailing slash to keep it. Example: a base path of '/gitea/' with 'org/app'
            // gives '/gitea/org/app.git'.
            cloneSettings.CloneUrl = new Uri(new Uri(authorization.Url), project.RepositoryName + ".git").ToString();

            // Pull request builds from another repository also get that repository's clone URL.
            if (build.PullRequestId != null && build.PullRequestHeadRepository != null)
            {
                cloneSettings.PrCloneUrl = new Uri(new Uri(authorization.Url), build.PullRequestHeadRepository + ".git").ToString();
            }

            // Private repositories are cloned with the token as password and the token owner's
            // username, which is fetched from the server on each call.
            if (project.IsPrivateRepository)
            {
                var api = GetApi(project.Account);
                var user = await api.GetUser();

                cloneSettings.Username = user.Username;
                cloneSettings.Password = authorization.AccessToken;
            }

            // A positive depth is appended to the main clone URL after ';', as in ';50'. A null or
            // zero depth leaves it unchanged, and the pull request URL never gets one.
            if (buildConfig.CloneDepth is not null)
            {
                if (buildConfig.CloneDepth.Value > 0)
                {
                    cloneSettings.CloneUrl += ";" + buildConfig.CloneDepth.Value.ToString();
                }
            }

            return cloneSettings;
        }

        public async Task SetCommitStatus(Build build, string buildUrl, string state, string description, CommitStatusTemplateData commitStatusTemplateData, string pullRequestHeadRepository)
        {
            var context = build.Project.CommitStatusContextName;
            // The project's context name is rendered as a template with the build data only when
            // both are present. Otherwise it is used as stored, possibly null.
            if (!string.IsNullOrEmpty(context) && commitStatusTemplateData != null)
            {
                context = await templateService.Render(context, commitStatusTemplateData);
            }

            var api = GetApi(build.Project.Account);
            // Statuses for pull requests from another repository go to the head repository and its
            // head commit. Other builds use the project repository and the build commit.
            var repositoryName = string.IsNullOrWhiteSpace(pullRequestHeadRepository) ? build.Project.RepositoryName : pullRequestHeadRepository;

            await api.CreateCommitStatus(
                repositoryName,
                build.PullRequestHeadCommitId ?? build.CommitId,
                state,
                buildUrl,
                description,
                !string.IsNullOrEmpty(build.PullRequestId),
                context);
        }

        public IGiteaApi GetApi(Account account)
        {
            var authorization = GetAuthorization(account);
            // This is the only check on the stored record: a missing token stops every API-based
            // method with ForbiddenException.
            if (authorization.AccessToken == null)
                throw new ForbiddenException("Gitea authorization required.");

            return new GiteaApi(authorization.Url, authorization.AccessToken, authorization.SkipSslCheck);
        }
    }
}
