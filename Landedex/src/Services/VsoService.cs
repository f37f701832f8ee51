/*
 * Links accounts to Azure DevOps and does repository work for them. Each account's authorization
 * is stored as JSON on the account entity, with its tokens encrypted. Almost every operation goes
 * through GetApi, which calls GetAuthorization. That call may refresh an expiring OAuth token
 * under a distributed lock, and it throws ForbiddenException when no token is stored. There are
 * two modes: "token", a personal access token bound to one account name, and "oauth20", an access
 * token plus a refresh token. Adding or removing a project installs or deletes a git or tfvc web
 * hook, and GetCloneSettings builds the clone URL and credentials for a build job.
 */
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Vcs.VisualStudioOnline;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;

namespace Landedex.Services
{
    public class VsoService : IVsoService, ISourceControlProvider
    {
        private IEncryptionService encryptionService;
        private ISystemSettingsService systemSettings;
        /// <summary>
        /// Commits the account changes made by the UpdateAuthorization overloads and
        /// RevokeAuthorization.
        /// </summary>
        private IUnitOfWork unitOfWork;
        /// <summary>
        /// Used only for the per-account distributed lock that guards token refresh.
        /// </summary>
        private ICacheService cache;
        /// <summary>
        /// Used only to reload the account inside that lock, so a refresh persisted by another
        /// caller is seen before deciding to refresh again.
        /// </summary>
        private IAccountRepository accountRepository;
        private IProjectUtilityService projectUtility;
        private IBuildJobService buildJobService;

        public VsoService(
            IEncryptionService encryptionService,
            ISystemSettingsService systemSettings,
            IUnitOfWork unitOfWork,
            ICacheService cache,
            IAccountRepository accountRepository,
            IProjectUtilityService projectUtility,
            IBuildJobService buildJobService)
        {
            this.encryptionService = encryptionService;
            this.systemSettings = systemSettings;
            this.unitOfWork = unitOfWork;
            this.cache = cache;
            this.accountRepository = accountRepository;
            this.projectUtility = projectUtility;
            this.buildJobService = buildJobService;
        }

        /// <summary>
        /// Any exception is caught and turned into a default-constructed VcsAuthorization. That
        /// includes ForbiddenException when nothing is stored and failures of the remote calls. In
        /// token mode the token is checked by listing projects for the stored account name, and the
        /// result carries that name. In OAuth mode the result carries the user's email.
        /// </summary>
        public async Task<VcsAuthorization> GetAuthorizationDetails(Account account)
        {
            try
            {
                VsoAuthorization authorization = GetAuthorization(account);

                // use his api to retrieve the user's email
                IVsoApi api = GetApi(account);

                if (authorization.AuthMethod == "token")
                {
                    await api.CheckProjects(authorization.AccountName);

                    return new VcsAuthorization
                    {
                        Enabled = true,
                        AccountName = authorization.AccountName,
                        Timestamp = authorization.Timestamp,
                    };
                }
                else
                {
                    VcsUser user = await api.GetUser();

                    return new VcsAuthorization
                    {
                        Enabled = true,
                        UserName = user.Email,
                        Timestamp = authorization.Timestamp,
                    };
                }
            }
            catch
            {
                return new VcsAuthorization();
            }
        }

        /// <summary>
        /// Clears the stored JSON and commits. Afterwards GetAuthorizationInternal returns an empty
        /// authorization, so GetAuthorization throws ForbiddenException.
        /// </summary>
        public Task RevokeAuthorization(Account account)
        {
            account.VsoAuthorizationJson = null;

            unitOfWork.Commit();

            return Task.FromResult(0);
        }

        /// <summary>
        /// The null check applies to the stored token, before any refresh. A refresh that fails
        /// returns an authorization with a null AccessToken instead of throwing.
        /// </summary>
        public VsoAuthorization GetAuthorization(Entities.Account account)
        {
            VsoAuthorization authorization = GetAuthorizationInternal(account);

            // Only OAuth authorizations are passed on for a possible refresh. Personal access
            // tokens have no expiry handling.
            if (authorization.AccessToken != null && authorization.AuthMethod != "token")
            {
                authorization = RefreshAccessToken(account, authorization);
            }
            else if (authorization.AccessToken == null)
            {
                throw new ForbiddenException("Azure DevOps authorization required.");
            }

            return authorization;
        }

        /// <summary>
        /// Returns the stored authorization with AccessToken and RefreshToken decrypted. With no
        /// stored JSON it returns an empty instance, and the caller must treat that as
        /// unauthorized.
        /// </summary>
        private VsoAuthorization GetAuthorizationInternal(Entities.Account account)
        {
            string authorizationJson = account.VsoAuthorizationJson;

            if (authorizationJson != null)
            {
                VsoAuthorization authorization = JsonConvert.DeserializeObject<VsoAuthorization>(authorizationJson);

                authorization.AccessToken = encryptionService.Decrypt(authorization.AccessToken);
                authorization.RefreshToken = encryptionService.Decrypt(authorization.RefreshToken);

                return authorization;
            }
            else
            {
                return new VsoAuthorization();
            }
        }

        /// <summary>
        /// Replaces the whole stored authorization with a personal access token for one account.
        /// RefreshToken and ExpiresIn stay unset, and only AccessToken is encrypted.
        /// </summary>
        public void UpdateAuthorization(Entities.Account account, string accountName, string personalAccessToken)
        {
            string accessToken = encryptionService.Encrypt(personalAccessToken);

            var auth = new VsoAuthorization
            {
                AuthMethod = "token",
                AccountName = accountName,
                AccessToken = accessToken,
                Timestamp = DateTimeOffset.UtcNow
            };

            account.VsoAuthorizationJson = JsonConvert.SerializeObject(auth);

            unitOfWork.Commit();
        }

        /// <summary>
        /// Stores an OAuth result with AccountName null. GetRepositories therefore applies no
        /// account filter in this mode. RefreshAccessToken calls this overload too, with either the
        /// new tokens or the cleared values.
        /// </summary>
        public void UpdateAuthorization(Entities.Account account, string accessToken, string tokenType, int expiresIn, string refreshToken)
        {
            accessToken = encryptionService.Encrypt(accessToken);
            refreshToken = encryptionService.Encrypt(refreshToken);

            var auth = new VsoAuthorization
            {
                AuthMethod = "oauth20",
                AccountName = null,
                AccessToken = accessToken,
                RefreshToken = refreshToken,
                TokenType = tokenType,
                ExpiresIn = expiresIn,
                Timestamp = DateTimeOffset.UtcNow
            };

            account.VsoAuthorizationJson = JsonConvert.SerializeObject(auth);

            unitOfWork.Commit();
        }

        /// <summary>
        /// Refreshes once the token is within five minutes of expiry. For example, Timestamp
        /// 12:00:00 and ExpiresIn 3600 give a refresh at or after 12:55:00. The condition is
        /// checked once cheaply and again inside the lock, so concurrent callers for the same
        /// account send only one refresh request.
        /// </summary>
        private VsoAuthorization RefreshAccessToken(Account account, VsoAuthorization authorization)
        {
            DateTime now = DateTime.UtcNow;

            // An empty RefreshToken skips the refresh, and the stored authorization is returned
            // unchanged.
            if (!String.IsNullOrEmpty(authorization.RefreshToken) && now >= authorization.Timestamp.AddSeconds(authorization.ExpiresIn).AddMinutes(-5))
            {
                VsoSystemSettings settings = systemSettings.RequireVsoSettings();
                string baseUrl = systemSettings.GetGeneralSettings().ApplicationUrl;
                string appSecret = settings.AppSecret;

                // The lock name includes the account id, so refreshes for different accounts do
                // not block each other.
                cache.RunWithDistributedLock("vso_token_refresh_" + account.AccountId, () =>
                {
                    Trace.TraceInformation("Refreshing Azure DevOps token for account '{0}'", account.Name);

                    // Reloading discards the in-memory copy of the account, so tokens written by a
                    // refresh that held the lock just before are read here.
                    accountRepository.Reload(account);

                    authorization = GetAuthorizationInternal(account);
                    now = DateTime.UtcNow;

                    // Rechecking after the reload stops waiting callers from refreshing again with
                    // a refresh token that was already exchanged.
                    if (!String.IsNullOrEmpty(authorization.RefreshToken) && now >= authorization.Timestamp.AddSeconds(authorization.ExpiresIn).AddMinutes(-5))
                    {
                        using (var client = new HttpClient())
                        {
                            client.BaseAddress = new Uri("https://app.vssps.visualstudio.com/");
                            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                            // The app secret is sent as a JWT-bearer client assertion and the
                            // refresh token as the assertion. TrimEnd strips trailing slashes from
                            // ApplicationUrl, so base URLs with and without a final slash give the
                            // same redirect_uri.
                            var pairs = new Dictionary<string, string>
                            {
                                { "client_assertion_type", "urn:ietf:params:oauth:client-assertion-type:jwt-bearer" },
                                { "client_assertion", appSecret },
                                { "grant_type", "refresh_token" },
                                { "assertion", authorization.RefreshToken },
                                { "redirect_uri", baseUrl.TrimEnd('/') + "/vso" }
                            };

                            // The lambda is not async, so the request is completed by blocking on
                            // Result.
                            HttpResponseMessage response = client.PostAsync("oauth2/token", new FormUrlEncodedContent(pairs)).Result;

                            if (response.IsSuccessStatusCode)
                            {
                                Trace.TraceInformation("Successfully refreshed Azure DevOps token for account '{0}' (Now={1}, Authorization.Timestamp={2}, Authorization.ExpiresIn={3}, redirect_uri={4})", account.Name, now.ToString(), authorization.Timestamp.ToString(), authorization.ExpiresIn, pairs["redirect_uri"]);

                                // The response supplies a new refresh token along with the access
                                // token, and it replaces the old one. Timestamp is reset to now,
                                // so the next expiry check counts from this refresh.
                                JObject json = response.Content.ReadAsAsync<JObject>().Result;
                                authorization.AccessToken = json.Value<string>("access_token");
                                authorization.TokenType = json.Value<string>("token_type");
                                authorization.ExpiresIn = json.Value<int>("expires_in");
                                authorization.RefreshToken = json.Value<string>("refresh_token");
                                authorization.Timestamp = DateTimeOffset.UtcNow;
                            }
                            else
                            {
                                // On failure every token field is cleared. The UpdateAuthorization
                                // call below still persists this cleared state over the stored
                                // tokens.
                                Trace.TraceError("Error refreshing Azure DevOps token for account '{0}' (Now={1}, Authorization.Timestamp={2}, Authorization.ExpiresIn={3}, redirect_uri={4}), response code: {5}, response body: {6}", account.Name, now.ToString(), authorization.Timestamp.ToString(), authorization.ExpiresIn, pairs["redirect_uri"], (int)response.StatusCode, response.Content.ReadAsStringAsync().Result);
                                authorization.AccessToken = null;
                                authorization.TokenType = null;
                                authorization.ExpiresIn = 0;
                                authorization.RefreshToken = null;
                                authorization.Timestamp = DateTimeOffset.UtcNow;
                            }
                        }

                        // Saving happens inside the lock, so callers waiting on it reload the new
                        // values once it is released.
                        UpdateAuthorization(account, authorization.AccessToken, authorization.TokenType, authorization.ExpiresIn, authorization.RefreshToken);
                    }
                });
            }

            // The lambda assigns to the authorization parameter, so the value returned here is the
            // reloaded or refreshed one whenever the lock body ran.
            return authorization;
        }

        public Task<VcsRepository> GetRepository(Account account, string repositoryName)
        {
            // GetApi resolves the authorization first, so even this single lookup may refresh the
            // OAuth token.
            return this.GetApi(account).GetRepository(repositoryName);
        }

        public Task<IList<VcsRepository>> GetRepositories(Account account)
        {
            // GetApi calls GetAuthorization again. The second call sees the timestamp just written
            // and normally does not refresh.
            VsoAuthorization authorization = GetAuthorization(account);
            IVsoApi api = GetApi(account);

            IEnumerable<string> accountFilter = null;

            // Only token mode stores an account name, so only it restricts the listing to that one
            // account.
            if (authorization.AccountName != null)
            {
                accountFilter = new[] { authorization.AccountName };
            }

            return api.GetRepositories(accountFilter);
        }

        public Task<IList<VcsRepository>> GetChildRepositories(Entities.Account account, string parentRepositoryName)
        {
            return this.GetApi(account).GetChildRepositories(parentRepositoryName);
        }

        /// <summary>
        /// Copies privacy, default branch and SCM type from the remote repository onto the project,
        /// then registers a web hook at the project's webhook URL. An SCM type other than git or
        /// tfvc gets no hook. The project changes are not committed here.
        /// </summary>
        public async Task AddProject(Project project)
        {
            IVsoApi api = GetApi(project.Account);

            VcsRepository repo = await api.GetRepository(project.RepositoryName);

            project.IsPrivateRepository = repo.IsPrivate;
            project.RepositoryBranch = repo.MasterBranch;
            project.RepositoryScm = repo.ScmType;

            try
            {
                if (project.RepositoryScm == "git")
                {
                    await api.AddGitWebHook(project.RepositoryName, projectUtility.GetWebhookUrl(project));
                }
                else if (project.RepositoryScm == "tfvc")
                {
                    await api.AddTfvcWebHook(project.RepositoryName, projectUtility.GetWebhookUrl(project));
                }
            }
            catch (Exception ex)
            {
                // The full exception goes to the trace, while the rethrown BusinessLogicException
                // carries only its message.
                Trace.TraceWarning("Error adding web hook to {0} Azure DevOps repository: {1}", project.RepositoryName, ex);

                throw new BusinessLogicException("Error adding webhook to Azure DevOps repository: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Hook-removal errors are only traced, so removing a project goes ahead even if the remote
        /// hook cannot be deleted.
        /// </summary>
        public async Task RemoveProject(Entities.Project project)
        {
            IVsoApi api = GetApi(project.Account);

            try
            {
                if (project.RepositoryScm == "git")
                {
                    await api.DeleteGitWebHook(project.RepositoryName, projectUtility.GetWebhookUrl(project));
                }
                else if (project.RepositoryScm == "tfvc")
                {
                    await api.DeleteTfvcWebHook(project.RepositoryName, projectUtility.GetWebhookUrl(project));
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error deleting web hook from {0} Azure DevOps repository: {1}", project.RepositoryName, ex);
            }
        }

        public Task<VcsCommit> GetCommitByUrl(Project project, string commitUrl)
        {
            return GetApi(project.Account).GetCommitByUrl(commitUrl);
        }

        public Task<VcsCommit> GetCommit(Project project, string commitId)
        {
            return GetApi(project.Account).GetCommit(project.RepositoryName, commitId);
        }

        public Task<VcsCommit> GetLastCommit(Project project, string branchName)
        {
            return GetApi(project.Account).GetLastCommit(project.RepositoryName, branchName);
        }

        public Task<VcsCommit> GetPullRequestCommit(Project project, string pullRequestId)
        {
            throw new NotImplementedException("Pull requests are not supported by VSO.");
        }

        public Task<bool> BranchPullRequestsExist(Project project, string headBranch)
        {
            throw new NotImplementedException();
        }

        public Task<string> GetFileContents(Project project, string fileName, string rev, string pullRequestHeadRepository)
        {
            return this.GetApi(project.Account).GetFileContents(project.RepositoryName, fileName, rev);
        }

        /// <summary>
        /// Builds the clone source for a build. The git URL uses the stored token, and in the other
        /// branch a REST items URL is pinned to the build's commit or changeset. Username is the
        /// stored AccountName, which is null in OAuth mode, and Password is the decrypted access
        /// token.
        /// </summary>
        public async Task<RepositoryCloneSettings> GetCloneSettings(Entities.BuildJob job)
        {
            var cloneSettings = new RepositoryCloneSettings();

            Entities.Build build = job.Build;
            Project project = job.Build.Project;
            VsoAuthorization vsoAuth = GetAuthorization(project.Account);
            // The parsed name supplies the account, project and repository parts plus the
            // repository type used to choose the URL format.
            var vsoRepo = new VsoRepositoryName(project.RepositoryName);

            if (vsoAuth.AuthMethod == "token" && vsoRepo.RepositoryType == "git")
            {
                // The job configuration is loaded only on this path, because clone depth applies
                // only to the plain git URL.
                var jobConfiguration = await buildJobService.GetBuildJobConfiguration(job, true);

                cloneSettings.CloneUrl = $"https://{vsoRepo.AccountName}.visualstudio.com/DefaultCollection/{vsoRepo.ProjectName}/_git/{vsoRepo.RepositoryName}";
                // A positive depth is appended after a semicolon. For example, CloneDepth 50 turns
                // ".../_git/Repo" into ".../_git/Repo;50". A null or zero depth leaves the URL
                // unchanged.
                if (jobConfiguration.CloneDepth.HasValue && jobConfiguration.CloneDepth.Value > 0)
                    cloneSettings.CloneUrl += ";" + jobConfiguration.CloneDepth.Value.ToString();
            }
            else
            {
                const string baseUrl = "https://{0}.visualstudio.com/DefaultCollection/_apis/";

                // The git items URL scopes to the repository root, with "/" URL-encoded, at the
                // build's commit id. The tfvc URL treats CommitId as a changeset number. Any other
                // repository type leaves CloneUrl unset.
                if (vsoRepo.RepositoryType == "git")
                    cloneSettings.CloneUrl = String.Format(baseUrl + "git/{1}/repositories/{2}/items?scopePath={3}&versionType=commit&version={4}", vsoRepo.AccountName, vsoRepo.ProjectName, vsoRepo.RepositoryName, HttpUtility.UrlEncode("/"), build.CommitId);
                else if (vsoRepo.RepositoryType == "tfvc")
                    cloneSettings.CloneUrl = String.Format(baseUrl + "tfvc/items/{1}?versionType=Changeset&version={2}", vsoRepo.AccountName, vsoRepo.RepositoryName, build.CommitId);
            }

            cloneSettings.Username = vsoAuth.AccountName;
            cloneSettings.Password = vsoAuth.AccessToken;

            return cloneSettings;
        }

        public Task<VcsCommit> GetPushCommit(Project project, string pushUrl)
        {
            return GetApi(project.Account).GetPushCommit(pushUrl);
        }

        public Task SetCommitStatus(Build build, string buildUrl, string state, string description, CommitStatusTemplateData commitStatusTemplateData, string pullRequestHeadRepository)
        {
            return Task.FromResult(0);
        }

        /// <summary>
        /// Both modes use the same two base URLs, and the "{0}" in the second is left for VsoApi to
        /// fill. The access token goes in the third argument for OAuth and the fourth for a
        /// personal access token, with the other argument null.
        /// </summary>
        public IVsoApi GetApi(Account account)
        {
            VsoAuthorization authorization = GetAuthorization(account);

            if (authorization.AuthMethod == "token")
            {
                return new VsoApi("https://app.vssps.visualstudio.com/", "https://{0}.visualstudio.com/DefaultCollection/_apis/", null, authorization.AccessToken);
            }
            else
            {
                return new VsoApi("https://app.vssps.visualstudio.com/", "https://{0}.visualstudio.com/DefaultCollection/_apis/", authorization.AccessToken, null);
            }
        }
    }
}
