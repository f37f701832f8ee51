/*
 * Connects accounts to hosted GitLab using either a personal access token or OAuth 2.0 tokens. It
 * offers the same repository, webhook, clone and commit-status operations as
 * GitLabEnterpriseService. The record is stored as JSON in GitLabAuthorizationJson with the tokens
 * encrypted, and GetAuthorization decrypts it and throws ForbiddenException when no access token
 * exists. GetApi calls GetAuthorization, then RefreshAccessToken, which renews an OAuth token
 * shortly before expiry under a distributed lock and persists it, and then builds a client suited
 * to the auth method. Clone settings use SSH with a deploy key, HTTPS with API-issued or token
 * credentials, or anonymous HTTPS.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Landedex.Entities;
using Newtonsoft.Json;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Vcs.GitLab;

namespace Landedex.Services
{
    public class GitLabService : IGitLabService, IGitLabApiService, ISourceControlProvider
    {
        /// <summary>
        /// Injected collaborators. Encryption protects tokens and creates deploy keys, the unit of
        /// work persists the account, and the cache supplies the distributed lock for refreshes.
        /// The account repository reloads the account inside that lock, and system settings provide
        /// the OAuth application settings.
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

        public GitLabService(IEncryptionService encryptionService, IApplicationSettings settings, ISystemSettingsService systemSettings, IUnitOfWork unitOfWork, ICacheService cache, IAccountRepository accountRepository, IProjectUtilityService projectUtility, IBuildJobService buildJobService, ITemplateService templateService)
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
        /// Unlike GetAuthorizationDetails in GitLabEnterpriseService, the result carries no Url.
        /// GetApi may refresh the OAuth token, so this check can also persist a renewed token. Any
        /// exception yields a default VcsAuthorization.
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
        /// Clears the stored record. After that, GetAuthorization throws ForbiddenException for
        /// this account.
        /// </summary>
        public Task RevokeAuthorization(Account account)
        {
            account.GitLabAuthorizationJson = null;
            unitOfWork.Commit();
            return Task.FromResult(0);
        }

        /// <summary>
        /// Throws instead of returning an empty record, so callers fail fast when the account has
        /// no token. The token is not refreshed here; only GetApi does that.
        /// </summary>
        public GitLabAuthorization GetAuthorization(Account account)
        {
            var authorization = GetAuthorizationInternal(account);
            if (authorization.AccessToken == null)
                throw new ForbiddenException("GitLab authorization required.");

            return authorization;
        }

        GitLabAuthorization GetAuthorizationInternal(Account account)
        {
            GitLabAuthorization authorization;
            var json = account.GitLabAuthorizationJson;
            if (json != null)
            {
                authorization = JsonConvert.DeserializeObject<GitLabAuthorization>(json);
                // Both tokens are decrypted, so the returned object carries plain tokens.
                authorization.AccessToken = encryptionService.Decrypt(authorization.AccessToken);
                authorization.RefreshToken = encryptionService.Decrypt(authorization.RefreshToken);

                return authorization;
            }
            else
            {
                return new GitLabAuthorization();
            }
        }

        public void UpdateAuthorization(Account account, string personalAccessToken)
        {
            // Marks the record as token-based and stores no refresh token, so RefreshAccessToken
            // leaves it unchanged. AddProject and GetCloneSettings check this AuthMethod to choose
            // token-based HTTPS cloning over deploy keys.
            var authorization = new GitLabAuthorization
            {
                AuthMethod = "token",
                AccessToken = encryptionService.Encrypt(personalAccessToken),
                Timestamp = DateTime.UtcNow
            };

            account.GitLabAuthorizationJson = JsonConvert.SerializeObject(authorization);
            unitOfWork.Commit();
        }

        public void UpdateAuthorization(Account account, string accessToken, string tokenType, int expiresIn, string refreshToken)
        {
            // Stores the OAuth 2.0 grant. ExpiresIn is the token lifetime in seconds, counted from
            // Timestamp. RefreshAccessToken also calls this to persist renewed or cleared tokens,
            // replacing the whole record.
            var authorization = new GitLabAuthorization
            {
                AuthMethod = "oauth20",
                AccessToken = encryptionService.Encrypt(accessToken),
                RefreshToken = encryptionService.Encrypt(refreshToken),
                TokenType = tokenType,
                ExpiresIn = expiresIn,
                Timestamp = DateTime.UtcNow
            };

            account.GitLabAuthorizationJson = JsonConvert.SerializeObject(authorization);
            unitOfWork.Commit();
        }

        GitLabAuthorization RefreshAccessToken(Account account, GitLabAuthorization authorization)
        {
            // Renews once the token is within five minutes of expiry. With Timestamp T and
            // ExpiresIn 7200, renewal starts at T plus 115 minutes. A record without a refresh
            // token is returned as passed in. The lambda reassigns the captured authorization
            // variable, so after the locked block runs the method returns the reloaded or renewed
            // record, not the argument.
            var now = DateTime.UtcNow;

            // refresh every 5min
            if (!String.IsNullOrEmpty(authorization.RefreshToken) && now >= authorization.Timestamp.AddSeconds(authorization.ExpiresIn).AddMinutes(-5))
            {
                // Settings are read before the lock is taken. They supply the OAuth application id
                // and secret for the refresh request.
                var settings = systemSettings.RequireGitLabSettings();
                var applicationUrl = systemSettings.GetGeneralSettings().ApplicationUrl;
                var appSecret = settings.AppSecret;

                // make sure we execute the refresh only once (i.e. other background workers might compete for the refresh at the same moment)
                cache.RunWithDistributedLock($"gitlab_token_refresh_{account.AccountId}", () =>
                {
                    Trace.TraceInformation("Refreshing GitLab access token for account '{0}'", account.Name);

                    // make sure we use current data
                    accountRepository.Reload(account);
                    // Re-reading after the reload and repeating the expiry check means that a
                    // worker which waited while another one refreshed returns here. It does not
                    // send a second request with the old refresh token.
                    authorization = GetAuthorizationInternal(account);
                    now = DateTime.UtcNow;

                    // if token is still valid, exit
                    if (String.IsNullOrEmpty(authorization.RefreshToken) || now < authorization.Timestamp.AddSeconds(authorization.ExpiresIn).AddMinutes(-5))
                        return;

                    // renew token
                    using (var hc = new HttpClient())
                    {
                        // Posts a form-encoded refresh_token grant to hosted GitLab's token
                        // endpoint. redirect_uri is the application URL with trailing slashes
                        // trimmed plus /gitlab, so an application URL ending in ci/ gives
                        // ci/gitlab.
                        hc.BaseAddress = new Uri("https://gitlab.com/");
                        hc.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                        var content = new Dictionary<string, string>
                        {
                            { "client_id", settings.AppId },
                            { "client_secret", appSecret },
                            { "grant_type", "refresh_token" },
                            { "refresh_token", authorization.RefreshToken },
                            { "redirect_uri", applicationUrl.TrimEnd('/') + "/gitlab" }
                        };
                        var response = hc.PostAsync("oauth/token", new FormUrlEncodedContent(content)).Result;
                        if (response.IsSuccessStatusCode)
                        {
                            Trace.TraceInformation("Successfully refreshed GitLab token for account '{0}' (Now={1}, Authorization.Timestamp={2}, Authorization.ExpiresIn={3}, redirect_uri={4})",
                                    account.Name,
                                    now.ToString(),
                                    authorization.Timestamp.ToString(),
                                    authorization.ExpiresIn,
                                    content["redirect_uri"]);

                            // The response's tokens replace the old ones. Timestamp is reset to
                            // now, which starts the next expiry window.
                            var result = response.Content.ReadAsAsync<JObject>().Result;
                            authorization.AccessToken = result.Value<string>("access_token");
                            authorization.TokenType = result.Value<string>("token_type");
                            authorization.ExpiresIn = result.Value<int>("expires_in");
                            authorization.RefreshToken = result.Value<string>("refresh_token");
                            authorization.Timestamp = DateTime.UtcNow;
                        }
                        else
                        {
                            Trace.TraceError("Error refreshing GitLab token for account '{0}' (Now={1}, Authorization.Timestamp={2}, Authorization.ExpiresIn={3}, redirect_uri={4}), response code: {5}, response body: {6}",
                                account.Name,
                                now.ToString(),
                                authorization.Timestamp.ToString(),
                                authorization.ExpiresIn,
                                content["redirect_uri"],
                                (int)response.StatusCode,
                                response.Content.ReadAsStringAsync().Result);

                            // revoke token
                            authorization.AccessToken = null;
                            // On any non-success status the tokens are cleared and ExpiresIn is
                            // set to zero. These cleared values are then persisted through
                            // UpdateAuthorization in place of the stored grant.
                            authorization.TokenType = null;
                            authorization.ExpiresIn = 0;
                            authorization.RefreshToken = null;
                            authorization.Timestamp = DateTime.UtcNow;
                        }
                    }

                    // update session
                    UpdateAuthorization(account, authorization.AccessToken, authorization.TokenType, authorization.ExpiresIn, authorization.RefreshToken);
                });
            }

            // After a failed refresh, AccessToken here is null.
            return authorization;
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
            // Read first for its AuthMethod. It throws ForbiddenException before the repository is
            // queried if the account has no token.
            var authorization = GetAuthorization(project.Account);
            var api = GetApi(project.Account);

            var repository = await api.GetRepository(project.RepositoryName);
            project.IsPrivateRepository = repository.IsPrivate;
            project.RepositoryBranch = repository.MasterBranch;
            project.RepositoryScm = repository.ScmType;

            // generate SSH key
            // GitLab personal access tokens do not support SSH authentication
            if (project.IsPrivateRepository && authorization.AuthMethod != "token")
            {
                // Only private repositories on OAuth accounts get a deploy key. A new key pair is
                // stored on the project, and its public half is registered on the repository under
                // the project's name. GetCloneSettings later clones such projects over SSH.
                var key = encryptionService.GenerateSshKey();
                project.RepositoryDeployKey = new ProjectDeployKey
                {
                    PrivateKey = key.PrivateKey,
                    PublicKey = key.PublicKey
                };

                // add deploy key to the repository
                try
                {
                    var keyName = "LandeDex project " + project.Name;
                    await api.AddRepositoryKey(project.RepositoryName, keyName, key.PublicKey);
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning("Error adding SSH key to {0} GitLab repository: {1}", project.RepositoryName, ex);
                    // A key failure stops the method before the webhook is added, while the
                    // generated key stays set on the in-memory project.
                    throw new BusinessLogicException("Error adding SSH key to GitLab repository: {0}", ex.Message);
                }
            }

            // add web hook
            try
            {
                // Webhook errors are handled as in GitLabEnterpriseService: the full exception is
                // traced, and a BusinessLogicException carrying only the message is thrown.
                await api.AddWebHook(project.RepositoryName, projectUtility.GetWebhookUrl(project));
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Error adding web hook to {0} GitLab repository: {1}", project.RepositoryName, ex);
                throw new BusinessLogicException("Error adding webhook to GitLab repository: {0}", ex.Message);
            }
        }

        public async Task RemoveProject(Project project)
        {
            // Deletion failures are only traced. GetApi, GetRepositoryKeys and the key match run
            // outside any try block, so their exceptions propagate and the webhook removal is
            // skipped.
            var api = GetApi(project.Account);

            // delete SSH key
            if (project.IsPrivateRepository && project.RepositoryDeployKey != null)
            {
                var keys = await api.GetRepositoryKeys(project.RepositoryName);
                // The stored public key is decrypted and compared with the repository's keys by
                // exact string equality. If more than one key matches, SingleOrDefault throws.
                var publicKey = encryptionService.Decrypt(project.RepositoryDeployKey.PublicKey);
                var keyToDelete = keys.SingleOrDefault(k => k.Key == publicKey);
                if (keyToDelete != null)
                {
                    try
                    {
                        await api.DeleteRepositoryKey(project.RepositoryName, keyToDelete.Id);
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError("Error deleting SSH key from {0} GitLab repository: {1}", project.RepositoryName, ex);
                    }
                }
            }

            try
            {
                // Uses the same case-insensitive webhook lookup as the key removal path does not:
                // any failure here is traced and not rethrown.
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
            // A fork pull request reads the file from its head repository.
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

            // support for deploy keys
            if (project.IsPrivateRepository && project.RepositoryDeployKey != null)
            {
                // A deploy key takes precedence over the account's tokens. RequireSsh is set and
                // SSH URLs in git@host:path form are used, with no user name or password filled
                // in.
                cloneSettings.RequireSsh = true;
                cloneSettings.CloneUrl = $"git@gitlab.com:{project.RepositoryName}.git";
                if (build.PullRequestId != null && build.PullRequestHeadRepository != null)
                    cloneSettings.PrCloneUrl = $"git@gitlab.com:{build.PullRequestHeadRepository}.git";
            }

            // check GitLab credentials
            else if (project.IsPrivateRepository)
            {
                // Private repository without a deploy key. OAuth accounts ask the API for clone
                // details, and personal-token accounts use HTTPS with the token.
                var authorization = GetAuthorization(project.Account);
                if (authorization.AuthMethod != "token")
                {
                    try
                    {
                        // GitLab personal access tokens do not support HTTP authentication
                        var api = GetApi(project.Account);

                        // The API returns an HTTP clone URL and a runner token, which is used as
                        // the password with the gitlab-ci-token user name. A second lookup
                        // resolves the fork's URL for pull requests.
                        var cloneDetails = await api.GetRepositoryCloneSettings(project.RepositoryName);
                        cloneSettings.CloneUrl = cloneDetails.HttpCloneUrl;
                        cloneSettings.Username = "gitlab-ci-token";
                        cloneSettings.Password = cloneDetails.RunnerToken;

                        if (build.PullRequestId != null && build.PullRequestHeadRepository != null)
                        {
                            // allow cloning PR from its original repository
                            var prCloneDetails = await api.GetRepositoryCloneSettings(build.PullRequestHeadRepository);
                            cloneSettings.PrCloneUrl = prCloneDetails.HttpCloneUrl;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are only traced and values assigned before the failure remain. A
                        // failure in the first lookup leaves the URL and credentials unset.
                        Trace.TraceWarning("Error getting clone details for GitLab repository '{0}': {1}", project.RepositoryName, ex.ToString());
                    }
                }
                else
                {
                    cloneSettings.CloneUrl = $"https://gitlab.com/{project.RepositoryName}.git";
                    // Personal-token accounts authenticate HTTPS clones with the oauth2 user name
                    // and the token as password.
                    cloneSettings.Username = "oauth2";
                    cloneSettings.Password = authorization.AccessToken;

                    if (build.PullRequestId != null && build.PullRequestHeadRepository != null)
                    {
                        // allow cloning PR from its original repository
                        cloneSettings.PrCloneUrl = $"https://gitlab.com/{build.PullRequestHeadRepository}.git";
                    }
                }
            }
            else
            {
                // Public repositories clone anonymously over HTTPS.
                cloneSettings.CloneUrl = $"https://gitlab.com/{project.RepositoryName}.git";
                if (build.PullRequestId != null && build.PullRequestHeadRepository != null)
                {
                    // allow cloning PR from its original repository
                    cloneSettings.PrCloneUrl = $"https://gitlab.com/{build.PullRequestHeadRepository}.git";
                }
            }

            // shallow cloning
            var isShallowClone = buildConfig.CloneDepth.HasValue && buildConfig.CloneDepth.Value > 0;
            if (isShallowClone)
            {
                // Applies after every branch above, the SSH one included. Depth 10 gives
                // group/repo.git;10, and PrCloneUrl never gets the suffix.
                cloneSettings.CloneUrl += ";" + buildConfig.CloneDepth.Value;
            }

            return cloneSettings;
        }

        public async Task SetCommitStatus(Build build, string buildUrl, string state, string description, CommitStatusTemplateData commitStatusTemplateData, string pullRequestHeadRepository)
        {
            var context = build.Project.CommitStatusContextName;
            if (!String.IsNullOrEmpty(context) && commitStatusTemplateData != null)
            {
                context = await templateService.Render(context, commitStatusTemplateData);
            }

            // GetApi may refresh and persist the OAuth token before the status is sent. The
            // repository and commit follow the pull request head as described in
            // GitLabEnterpriseService.
            var api = GetApi(build.Project.Account);
            var repository = String.IsNullOrWhiteSpace(pullRequestHeadRepository) ? build.Project.RepositoryName : pullRequestHeadRepository;
            await api.CreateCommitStatus(repository, build.PullRequestHeadCommitId ?? build.CommitId, state, buildUrl, description, !String.IsNullOrEmpty(build.PullRequestId), context);
        }

        public IGitLabApi GetApi(Account account)
        {
            // GetAuthorization runs first, so an unauthorized account fails before any refresh.
            // Personal tokens get the three-argument client with a null URL and false for the flag
            // that GitLabEnterpriseService fills from SkipSslCheck. OAuth tokens get the
            // single-argument client.
            var auth = RefreshAccessToken(account, GetAuthorization(account));
            if (auth.AuthMethod == "token")
                return new GitLabApi(null, auth.AccessToken, false);
            else
                return new GitLabApi(auth.AccessToken);
        }
    }
}
