/*
 * Connects projects to Bitbucket repositories for the build system. It stores and reads an
 * account's Bitbucket credentials, builds an IBitBucketApi from them, and uses that client to read
 * repositories, commits and files. The same client adds and removes a project's deploy key and
 * webhook and posts build statuses. Most calls start at GetApi, which goes through
 * GetAuthorization: that method decrypts the stored JSON and throws ForbiddenException when no
 * method is set. Clone URLs are built locally from the repository name and SCM type, without
 * calling Bitbucket.
 */
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Vcs.BitBucket;
using Newtonsoft.Json;
using System.Diagnostics;

namespace Landedex.Services
{
    /// <summary>
    /// Bitbucket provider. The account's authorization is stored as JSON in
    /// BitBucketAuthorizationJson, with its password and tokens encrypted. AuthMethod is
    /// "credentials" (user name and app password), "oauth" (OAuth 1.0a token and secret, signed
    /// with the system consumer key) or "oauth20" (bearer token).
    /// </summary>
    public class BitBucketService : IBitBucketService, ISourceControlProvider
    {
        private IEncryptionService encryptionService;
        private ISystemSettingsService systemSettings;
        private IUnitOfWork unitOfWork;
        private IProjectUtilityService projectUtility;
        private IBuildJobService buildJobService;
        private ITemplateService templateService;

        public BitBucketService(IEncryptionService encryptionService, ISystemSettingsService systemSettings, IUnitOfWork unitOfWork, IProjectUtilityService projectUtility, IBuildJobService buildJobService, ITemplateService templateService)
        {
            this.encryptionService = encryptionService;
            this.systemSettings = systemSettings;
            this.unitOfWork = unitOfWork;
            this.projectUtility = projectUtility;
            this.buildJobService = buildJobService;
            this.templateService = templateService;
        }

        public Task<BitBucketAuthorization> GetAuthorization(Account account)
        {
            // With no stored JSON, the empty authorization fails the method check below and raises
            // ForbiddenException, so callers never get an authorization without a method.
            var authorization = new BitBucketAuthorization();
            if (account.BitBucketAuthorizationJson != null)
            {
                authorization = JsonConvert.DeserializeObject<BitBucketAuthorization>(account.BitBucketAuthorizationJson);
                // Secret fields are stored encrypted by UpdateAuthorizationInternal and decrypted
                // here one by one. The method, user name and timestamp are stored as plain JSON.
                authorization.Password = encryptionService.Decrypt(authorization.Password);
                authorization.OAuthRequestTokenSecret = encryptionService.Decrypt(authorization.OAuthRequestTokenSecret);
                authorization.OAuthToken = encryptionService.Decrypt(authorization.OAuthToken);
                authorization.OAuthTokenSecret = encryptionService.Decrypt(authorization.OAuthTokenSecret);
                authorization.OAuthRefreshToken = encryptionService.Decrypt(authorization.OAuthRefreshToken);
            }

            if (string.IsNullOrEmpty(authorization.AuthMethod))
                throw new ForbiddenException("Bitbucket authorization required.");

            return Task.FromResult(authorization);
        }

        public void UpdateAuthorization(Account account, UpdateBitBucketAuthorizationRequest request)
        {
            UpdateAuthorizationInternal(account, new BitBucketAuthorization
            {
                AuthMethod = IntegrationAuthMethod.Credentials,
                Username = request.Username,
                Password = request.Password
            });
        }

        public void UpdateAuthorization(Account account, string requestTokenSecret, string token, string tokenSecret)
        {
            // The request token secret from the OAuth 1.0a handshake is saved along with the
            // access token and its secret.
            UpdateAuthorizationInternal(account, new BitBucketAuthorization
            {
                AuthMethod = IntegrationAuthMethod.OAuth,
                OAuthRequestTokenSecret = requestTokenSecret,
                OAuthToken = token,
                OAuthTokenSecret = tokenSecret
            });
        }

        /// <summary>
        /// expiresIn is in seconds from the saved Timestamp.
        /// </summary>
        public void UpdateAuthorization(Account account, string authToken, int expiresIn, string refreshToken)
        {
            UpdateAuthorizationInternal(account, new BitBucketAuthorization
            {
                AuthMethod = IntegrationAuthMethod.OAuth20,
                OAuthToken = authToken,
                OAuthTokenExpiresIn = expiresIn,
                OAuthRefreshToken = refreshToken
            });
        }

        private void UpdateAuthorizationInternal(Account account, BitBucketAuthorization authorization)
        {
            // A fresh authorization object replaces the stored one as a whole, so switching
            // methods drops the previous method's fields. Every secret field goes through Encrypt,
            // whether it is set or not.
            authorization.Password = encryptionService.Encrypt(authorization.Password);
            authorization.OAuthRequestTokenSecret = encryptionService.Encrypt(authorization.OAuthRequestTokenSecret);
            authorization.OAuthToken = encryptionService.Encrypt(authorization.OAuthToken);
            authorization.OAuthTokenSecret = encryptionService.Encrypt(authorization.OAuthTokenSecret);
            authorization.OAuthRefreshToken = encryptionService.Encrypt(authorization.OAuthRefreshToken);
            // This Timestamp is what GetAuthorizationDetails reports for the account.
            authorization.Timestamp = DateTimeOffset.UtcNow;

            account.BitBucketAuthorizationJson = JsonConvert.SerializeObject(authorization);
            // Commits right away, together with anything else pending in the unit of work.
            unitOfWork.Commit();
        }

        public async Task<IBitBucketApi> GetApi(Account account)
        {
            var authorization = await GetAuthorization(account);

            // Any method other than the two checked here, "oauth" included, gets the OAuth 1.0a
            // client signed with the system consumer key and secret.
            if (authorization.AuthMethod == IntegrationAuthMethod.Credentials)
                return new BitBucketApi(authorization.Username, authorization.Password);
            if (authorization.AuthMethod == IntegrationAuthMethod.OAuth20)
                return new BitBucketApi(authorization.OAuthToken);

            var settings = systemSettings.RequireBitBucketSettings();
            return new BitBucketApi(settings.ConsumerKey, settings.ConsumerSecret, authorization.OAuthToken, authorization.OAuthTokenSecret);
        }

        /// <summary>
        /// Any failure, a missing authorization included, returns a VcsAuthorization with nothing
        /// set.
        /// </summary>
        public async Task<VcsAuthorization> GetAuthorizationDetails(Account account)
        {
            try
            {
                // GetApi reads the authorization again. The GetUser call is what proves the stored
                // credentials still work, because a rejected call lands in the catch.
                var authorization = await GetAuthorization(account);
                var user = await (await GetApi(account)).GetUser();

                return new VcsAuthorization
                {
                    Enabled = true,
                    UserName = user.Username,
                    Timestamp = authorization.Timestamp
                };
            }
            catch
            {
                return new VcsAuthorization();
            }
        }

        public Task RevokeAuthorization(Account account)
        {
            // Only the stored JSON is cleared; nothing is sent to Bitbucket.
            account.BitBucketAuthorizationJson = null;
            unitOfWork.Commit();

            // Task.FromResult(0) gives a completed task, because the method does no asynchronous
            // work.
            return Task.FromResult(0);
        }

        public async Task<VcsRepository> GetRepository(Account account, string repositoryName)
        {
            return await (await GetApi(account)).GetRepository(repositoryName);
        }

        public async Task<IList<VcsRepository>> GetRepositories(Account account)
        {
            return await (await GetApi(account)).GetRepositories();
        }

        public Task<IList<VcsRepository>> GetChildRepositories(Account account, string parentRepositoryName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A private repository gets a deploy key; a failure to add it stops the project, while a
        /// failure to add the webhook is only logged.
        /// </summary>
        public async Task AddProject(Project project)
        {
            var api = await GetApi(project.Account);
            var repository = await api.GetRepository(project.RepositoryName);
            // Privacy, default branch and SCM type come from Bitbucket. Nothing here commits, so
            // these changes stay on the entity for the caller to save.
            project.IsPrivateRepository = repository.IsPrivate;
            project.RepositoryBranch = repository.MasterBranch;
            project.RepositoryScm = repository.ScmType;

            if (project.IsPrivateRepository)
            {
                // The key pair is set on the project before the upload. Bitbucket receives only
                // the public half, titled after the project.
                var sshKey = encryptionService.GenerateSshKey();
                project.RepositoryDeployKey = new ProjectDeployKey
                {
                    PrivateKey = sshKey.PrivateKey,
                    PublicKey = sshKey.PublicKey
                };

                try
                {
                    await api.AddRepositoryKey(project.RepositoryName, "LandeDex project " + project.Name, sshKey.PublicKey);
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning("Error adding SSH key to {0} Bitbucket repository: {1}", project.RepositoryName, ex);
                    throw new BusinessLogicException("Error adding SSH key to Bitbucket repository: {0}", ex.Message);
                }
            }

            try
            {
                // The webhook URL comes from projectUtility and is the same one RemoveProject
                // matches on.
                await api.AddWebHook(project.RepositoryName, projectUtility.GetWebhookUrl(project));
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Error adding web hook to {0} Bitbucket repository: {1}", project.RepositoryName, ex);
            }
        }

        /// <summary>
        /// The deploy key is matched by its decrypted public key and the webhook by its URL;
        /// failures are only logged.
        /// </summary>
        public async Task RemoveProject(Project project)
        {
            var api = await GetApi(project.Account);

            try
            {
                // Key removal runs only for a private repository that still holds its deploy key,
                // because AddProject gives public projects no key.
                if (project.IsPrivateRepository && project.RepositoryDeployKey != null)
                {
                    var publicKey = encryptionService.Decrypt(project.RepositoryDeployKey.PublicKey);
                    // Every key whose text equals the public key is deleted, so duplicate copies
                    // are removed too.
                    foreach (var key in (await api.GetRepositoryKeys(project.RepositoryName)).Where(k => k.Key == publicKey))
                        await api.DeleteRepositoryKey(project.RepositoryName, key.Id);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error deleting SSH key from {0} Bitbucket repository: {1}", project.RepositoryName, ex);
            }

            try
            {
                var url = projectUtility.GetWebhookUrl(project);
                // URLs are compared ignoring case, and every matching hook is deleted.
                foreach (var hook in (await api.GetWebHooks(project.RepositoryName)).Where(h => string.Equals(h.Url, url, StringComparison.OrdinalIgnoreCase)))
                    await api.DeleteWebHook(project.RepositoryName, hook.Id);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error deleting web hook from {0} Bitbucket repository: {1}", project.RepositoryName, ex);
            }
        }

        public async Task<VcsCommit> GetCommit(Project project, string commitId)
        {
            return await (await GetApi(project.Account)).GetCommit(project.RepositoryName, commitId);
        }

        public async Task<VcsCommit> GetLastCommit(Project project, string branchName)
        {
            return await (await GetApi(project.Account)).GetLastCommit(project.RepositoryName, branchName);
        }

        public async Task<VcsCommit> GetPullRequestCommit(Project project, string pullRequestId)
        {
            return await (await GetApi(project.Account)).GetPullRequest(project.RepositoryName, pullRequestId);
        }

        public async Task<bool> BranchPullRequestsExist(Project project, string headBranch)
        {
            return await (await GetApi(project.Account)).BranchPullRequestsExist(project.RepositoryName, headBranch);
        }

        public async Task<string> GetFileContents(Project project, string fileName, string rev, string pullRequestHeadRepository)
        {
            // For a pull request from another repository, the file is read from the head
            // repository rather than the project's own.
            var repository = string.IsNullOrWhiteSpace(pullRequestHeadRepository) ? project.RepositoryName : pullRequestHeadRepository;
            return await (await GetApi(project.Account)).GetFileContents(repository, fileName, rev);
        }

        /// <summary>
        /// A private repository with its deploy key clones over SSH, any other over HTTPS, as does
        /// a pull request's head repository. Mercurial URLs have no ".git", and only Git takes the
        /// ";depth" suffix.
        /// </summary>
        public async Task<RepositoryCloneSettings> GetCloneSettings(BuildJob job)
        {
            var cloneSettings = new RepositoryCloneSettings();
            var build = job.Build;
            var project = build.Project;
            var configuration = await buildJobService.GetBuildJobConfiguration(job, true);

            // Any SCM value other than Mercurial is treated as Git.
            var isGit = project.RepositoryScm != ProjectRepositoryScm.Mercurial;
            Func<string, string> httpsUrl = repo => isGit ? $"https://bitbucket.org/{repo}.git" : $"https://bitbucket.org/{repo}";
            if (project.IsPrivateRepository && project.RepositoryDeployKey != null)
            {
                cloneSettings.RequireSsh = true;
                cloneSettings.CloneUrl = isGit ? $"git@bitbucket.org:{project.RepositoryName}.git" : $"ssh://hg@bitbucket.org/{project.RepositoryName}";
            }
            else
            {
                cloneSettings.CloneUrl = httpsUrl(project.RepositoryName);
            }

            // The pull request URL is set only when both the id and the head repository are known.
            // It always uses HTTPS and never gets a depth.
            if (build.PullRequestId != null && build.PullRequestHeadRepository != null)
                cloneSettings.PrCloneUrl = httpsUrl(build.PullRequestHeadRepository);

            if (isGit && configuration.CloneDepth.HasValue && configuration.CloneDepth.Value > 0)
                cloneSettings.CloneUrl += ";" + configuration.CloneDepth.Value;

            return cloneSettings;
        }

        /// <summary>
        /// The build states ("pending", "success", "failure", "error") become Bitbucket's
        /// INPROGRESS, SUCCESSFUL, FAILED and STOPPED. The project's status context name, rendered
        /// from the template data, is the status key.
        /// </summary>
        public async Task SetCommitStatus(Build build, string buildUrl, string state, string description, CommitStatusTemplateData commitStatusTemplateData, string pullRequestHeadRepository)
        {
            var key = build.Project.CommitStatusContextName;
            // The key is rendered only when a context name and template data are both present.
            // Otherwise the raw name, which may be null or empty, is passed on.
            if (!string.IsNullOrEmpty(key) && commitStatusTemplateData != null)
                key = await templateService.Render(key, commitStatusTemplateData);

            // "error" and any unrecognised state both map to STOPPED.
            var bitBucketState = state == "pending" ? "INPROGRESS" : state == "success" ? "SUCCESSFUL" : state == "failure" ? "FAILED" : "STOPPED";
            var repository = string.IsNullOrWhiteSpace(pullRequestHeadRepository) ? build.Project.RepositoryName : pullRequestHeadRepository;

            var api = await GetApi(build.Project.Account);
            // A pull request build reports on its head commit and falls back to CommitId. The pull
            // request flag is true whenever PullRequestId is non-empty.
            await api.CreateCommitStatus(repository, build.PullRequestHeadCommitId ?? build.CommitId, bitBucketState, "LandeDex build", buildUrl, description,
                !string.IsNullOrEmpty(build.PullRequestId), key);
        }
    }
}
