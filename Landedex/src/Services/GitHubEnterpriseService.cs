/*
 * Connects accounts to a GitHub Enterprise server. Each account's credentials are kept as
 * encrypted JSON on the account and used to build API clients, clone settings and authorization
 * reports. The server URL and client keys come from the system-wide GitHub Enterprise settings
 * when those hold a URL, and otherwise from the account's own stored record.
 * GetAuthorizationInternal decrypts the stored record, and GetAuthorization adds the validity
 * check that many public calls rely on. The UpdateAuthorization overloads encrypt the record and
 * commit through the unit of work. Any method that reaches GetAuthorization throws
 * ForbiddenException for an account without usable credentials.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Vcs.GitHub;

namespace Landedex.Services
{
    public class GitHubEnterpriseService : GitHubServiceBase, IGitHubApiService, IGitHubEnterpriseService, ISourceControlProvider
    {
        private ISystemSettingsService systemSettings;
        private IEncryptionService encryptionService;
        private IApplicationSettings settings;
        private IUnitOfWork unitOfWork;
        private IAccountUserRepository membershipRepository;
        private readonly IBuildJobService buildJobService;

        public GitHubEnterpriseService(ICacheService cache, ISystemSettingsService systemSettings, IEncryptionService encryptionService, IApplicationSettings settings, IUnitOfWork unitOfWork, IProjectUtilityService projectUtility, IBuildJobService buildJobService, IAccountUserRepository membershipRepository, ITemplateService templateService) :
            base(cache, encryptionService, projectUtility, buildJobService, templateService)
        {
            this.systemSettings = systemSettings;
            this.encryptionService = encryptionService;
            this.settings = settings;
            this.unitOfWork = unitOfWork;
            this.membershipRepository = membershipRepository;
            this.buildJobService = buildJobService;
        }

        protected override bool IsGitHubEnterprise
        {
            get { return true; }
        }

        /// <summary>
        /// Global settings win as a whole: once the system URL is non-blank, none of the account's
        /// own values are used. In login mode the separate login client id and secret replace the
        /// regular pair. Allowed webhook IPs are filled only from global settings. With neither
        /// source set, the result has a null Url and null keys.
        /// </summary>
        public GitHubEnterpriseAuthorizationSettings GetAuthorizationSettings(Account account, bool loginMode = false)
        {
            var authorizationSettings = new GitHubEnterpriseAuthorizationSettings();
            var globalSettings = systemSettings.GetGitHubEnterpriseSettings();
            if (!string.IsNullOrWhiteSpace(globalSettings.Url))
            {
                authorizationSettings.Url = globalSettings.Url;
                authorizationSettings.SkipSslCheck = globalSettings.SkipSslCheck;
                authorizationSettings.ClientId = loginMode ? globalSettings.LoginClientId : globalSettings.ClientId;
                authorizationSettings.ClientSecret = loginMode ? globalSettings.LoginClientSecret : globalSettings.ClientSecret;
                authorizationSettings.WebhookAllowedIPs = globalSettings.WebhookAllowedIPs;
            }
            else
            {
                var authorization = GetAuthorizationInternal(account);
                if (authorization != null)
                {
                    authorizationSettings.Url = authorization.Url;
                    authorizationSettings.SkipSslCheck = authorization.SkipSslCheck;
                    authorizationSettings.ClientId = authorization.ClientId;
                    authorizationSettings.ClientSecret = authorization.ClientSecret;
                }
            }

            if (authorizationSettings.Url != null)
            {
                // Trim removes slashes at both ends, so a stored URL ending in '/' still gives a
                // single slash when callers append '/api/v3/'.
                authorizationSettings.Url = authorizationSettings.Url.Trim('/');
            }

            return authorizationSettings;
        }

        /// <summary>
        /// Goes through GetAuthorization, so an account without valid credentials throws instead of
        /// returning false.
        /// </summary>
        public override bool IsAppAuthorization(Account account)
        {
            var authorization = GetAuthorization(account);
            return authorization.AuthMethod == "app";
        }

        /// <summary>
        /// Gets account GitHub Enterprise authorization data
        /// </summary>
        /// <param name="account">Account</param>
        public GitHubEnterpriseAuthorization GetAuthorization(Account account)
        {
            var authorization = GetAuthorizationInternal(account);
            // Token records need an access token and OAuth records need a client id. Any other
            // method, such as 'app', passes with whatever fields it has.
            if (authorization == null ||
                (authorization.AuthMethod == "token" && string.IsNullOrEmpty(authorization.AccessToken)) ||
                (authorization.AuthMethod == "oauth" && string.IsNullOrEmpty(authorization.ClientId)))
            {
                throw new ForbiddenException("GitHub Enterprise authorization required.");
            }

            return authorization;
        }

        /// <summary>
        /// Returns null when the account has no stored JSON. Otherwise the client id, client secret
        /// and access token come back decrypted, so callers work with plain values.
        /// </summary>
        private GitHubEnterpriseAuthorization GetAuthorizationInternal(Account account)
        {
            var authorizationJson = account.GitHubEnterpriseAuthorizationJson;
            if (authorizationJson != null)
            {
                var authorization = JsonUtility.Deserialize<GitHubEnterpriseAuthorization>(authorizationJson);
                authorization.ClientId = encryptionService.Decrypt(authorization.ClientId);
                authorization.ClientSecret = encryptionService.Decrypt(authorization.ClientSecret);
                authorization.AccessToken = encryptionService.Decrypt(authorization.AccessToken);

                return authorization;
            }

            return null;
        }

        /// <summary>
        /// Updates account GitHub Enterprise authorization data
        /// </summary>
        /// <param name="account">Account</param>
        /// <param name="authorization">Authorization settings</param>
        public Task UpdateAuthorization(Account account, GitHubEnterpriseAuthorization authorization)
        {
            if (authorization == null)
                throw new ArgumentNullException("authorization");

            authorization.AuthMethod = authorization.AuthMethod;
            authorization.Url = authorization.Url;
            // The passed object is changed in place: after the call its ClientId, ClientSecret and
            // AccessToken hold encrypted text, not the values the caller supplied.
            authorization.ClientId = encryptionService.Encrypt(authorization.ClientId);
            authorization.ClientSecret = encryptionService.Encrypt(authorization.ClientSecret);
            authorization.AccessToken = encryptionService.Encrypt(authorization.AccessToken);
            authorization.Timestamp = DateTime.UtcNow;

            account.GitHubEnterpriseAuthorizationJson = JsonUtility.Serialize(authorization, false);
            unitOfWork.Commit();

            try
            {
                // Reads back and validates the record just stored. The JSON is already committed
                // at this point, so a failed check raises InvalidOperationException without
                // undoing the write.
                GetAuthorization(account);
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Error updating GitHub Enterprise authorization: " + ex.Message, ex);
            }
        }

        public async Task UpdateAuthorization(Account account, string accessToken)
        {
            // Starting from the decrypted existing record keeps its URL and client keys; only the
            // method and token change. The other overload then encrypts every secret field again.
            var authorization = GetAuthorizationInternal(account) ?? new GitHubEnterpriseAuthorization();
            authorization.AuthMethod = "token";
            authorization.AccessToken = accessToken;

            await UpdateAuthorization(account, authorization);
        }

        /// <summary>
        /// The URL and the SSL flag come from the settings, where global values win.
        /// </summary>
        public override IGitHubApi GetApi(Account account)
        {
            var authorizationSettings = GetAuthorizationSettings(account);
            var authorization = GetAuthorization(account);

            // The enterprise REST endpoint sits under '/api/v3/' on the server URL, which
            // GetAuthorizationSettings has already stripped of surrounding slashes.
            var baseUrl = authorizationSettings.Url + "/api/v3/";
            return new GitHubApi(authorization.AccessToken, baseUrl: baseUrl, skipSslCheck: authorizationSettings.SkipSslCheck);
        }

        /// <summary>
        /// Authenticates with an installation token instead of the stored access token, so no
        /// ForbiddenException check runs here. The token is requested for the owner part of an
        /// 'owner/repo' name, so 'org/app' uses 'org'.
        /// </summary>
        public override async Task<IGitHubApi> GetApi(Account account, string repositoryName)
        {
            var authorizationSettings = GetAuthorizationSettings(account);
            var installationToken = await GetInstallationToken(account, repositoryName.Split('/')[0]);

            return new GitHubApi(null, installationToken, authorizationSettings.Url + "/api/v3/", null, null, authorizationSettings.SkipSslCheck);
        }

        /// <summary>
        /// Shallow clones use the account's stored access token as the credential.
        /// </summary>
        public override Task<string> GetShallowCloneCredentials(Project project)
        {
            var authorization = GetAuthorization(project.Account);
            return Task.FromResult(authorization.AccessToken);
        }

        /// <summary>
        /// Get details about account GitHub Enterprise authorization
        /// </summary>
        /// <param name="account">Account</param>
        public async Task<VcsAuthorization> GetAuthorizationDetails(Account account)
        {
            // Any failure, including a missing authorization, yields an empty VcsAuthorization
            // instead of an exception.
            try
            {
                return await GetAuthorizationDetailsInternal(account);
            }
            catch
            {
                return new VcsAuthorization();
            }
        }

        private async Task<VcsAuthorization> GetAuthorizationDetailsInternal(Account account)
        {
            var authorization = GetAuthorization(account);
            var api = GetApi(account);

            // OAuth records query the server about the grant using the client pair from
            // GetAuthorizationSettings. Token and other methods only prove the token works by
            // fetching the current user, and they report an empty scope list.
            if (authorization.AuthMethod == "oauth")
            {
                var authorizationSettings = GetAuthorizationSettings(account);
                var authorizationDetails = await api.GetAuthorizationDetails(authorizationSettings.ClientId, authorizationSettings.ClientSecret);
                authorizationDetails.Url = authorization.Url;
                authorizationDetails.Enabled = true;

                return authorizationDetails;
            }
            else
            {
                var user = await api.GetUser();

                return new VcsAuthorization
                {
                    Enabled = true,
                    Url = authorization.Url,
                    Timestamp = authorization.Timestamp,
                    Scopes = new List<string>(),
                    UserName = user.Username,
                };
            }
        }

        /// <summary>
        /// Deletes account GitHub Enterprise authorization
        /// </summary>
        /// <param name="account">Account</param>
        public async Task RevokeAuthorization(Account account)
        {
            // GetAuthorization throws for an account without valid credentials, so in that case
            // the stored JSON is left in place. OAuth grants are revoked on the server first; if
            // that call throws, the local record is kept too.
            if (GetAuthorization(account).AuthMethod == "oauth")
            {
                var authorizationSettings = GetAuthorizationSettings(account);
                await GetApi(account).RevokeAuthorization(authorizationSettings.ClientId, authorizationSettings.ClientSecret);
            }

            account.GitHubEnterpriseAuthorizationJson = null;
            unitOfWork.Commit();
        }

        public Task<IList<VcsRepository>> GetChildRepositories(Account account, string parentRepositoryName)
        {
            throw new NotImplementedException();
        }

        public override async Task<RepositoryCloneSettings> GetCloneSettings(BuildJob job)
        {
            var cloneSettings = new RepositoryCloneSettings();
            var build = job.Build;
            var project = build.Project;
            var gitHubSettings = GetAuthorizationSettings(project.Account);

            var buildConfig = await buildJobService.GetBuildJobConfiguration(job, true);

            if (buildConfig.ShallowClone)
            {
                // Shallow clones download a zip of the exact commit from the REST API, with the
                // token after ';'. This gives a form like
                // '.../repos/org/app/zipball/abc123;TOKEN'.
                cloneSettings.CloneUrl = $"{gitHubSettings.Url}/api/v3/repos/{project.RepositoryName}/zipball/{build.CommitId};{await GetShallowCloneCredentials(project)}";
            }
            else
            {
                // Full clones go over SSH to the host of the settings URL, as in
                // 'git@host:org/app.git'. A clone depth of 50 appends ';50'; a null or zero depth
                // adds nothing.
                cloneSettings.RequireSsh = true;
                var cloneUrl = $"git@{new Uri(gitHubSettings.Url).Host}:{project.RepositoryName}.git";
                if (buildConfig.CloneDepth is not null && buildConfig.CloneDepth.Value > 0)
                {
                    cloneUrl += ";" + buildConfig.CloneDepth.Value.ToString();
                }

                cloneSettings.CloneUrl = cloneUrl;
            }

            return cloneSettings;
        }

        /// <summary>
        /// Returns the system-wide enterprise settings, the same source that takes priority in
        /// GetAuthorizationSettings.
        /// </summary>
        public override IGitHubSystemSettings GetGitHubSystemSettings()
        {
            return systemSettings.GetGitHubEnterpriseSettings();
        }
    }
}
