/*
 * Keeps each account's GitHub authorization as JSON on the Account entity and builds GitHub API
 * clients from it. The "credentials" method stores a username and password, "token" and "oauth"
 * store an access token, and "app" relies on GitHub App installation rows. Secrets are encrypted
 * before serialization, and GetAuthorization decrypts them when reading. An app installation is
 * first reported by a webhook into a short-lived cache entry; AddInstallation then polls that
 * entry to persist it and switch the account to "app". DeleteInstallation removes the rows and
 * clears the authorization of accounts left with none, and webhook payloads are checked with an
 * HMAC-SHA1 signature.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Landedex.Models;
using Landedex.Entities;
using Landedex.Repositories;
using Landedex.Utilities;
using Landedex.Vcs.GitHub;
using System.Diagnostics;

namespace Landedex.Services
{
    /// <summary>
    /// Implements several GitHub-facing interfaces on top of GitHubServiceBase, which supplies
    /// installation tokens and shared project logic.
    /// </summary>
    public class GitHubService : GitHubServiceBase, IGitHubApiService, IGitHubService, ISourceControlProvider
    {
        /// <summary>
        /// The {0} slot takes an installation id, so the webhook handler and the polling loop in
        /// AddInstallation build the same key for one installation.
        /// </summary>
        private const string GITHUB_APP_INSTALLATION_CREATED_CACHE_KEY = "GITHUB_APP_INSTALLATION_CREATED_{0}";

        private ICacheService cache;
        private IEncryptionService encryptionService;
        private ISystemSettingsService systemSettings;
        private IUnitOfWork unitOfWork;
        private IAccountUserRepository membershipRepository;
        private IGitHubTeamRepository gitHubTeamRepository;
        private IGitHubAppInstallationRepository appInstallRepository;
        private IAccountService accountService;
        private IAccountEvents accountEvents;
        private ISecurityContext securityContext;
        private IEventLogService eventLog;
        private IBuildJobService buildJobService;

        /// <summary>
        /// Several of the injected services are also passed to the base class, so both levels work
        /// with the same cache, encryption and build-job instances.
        /// </summary>
        public GitHubService(ICacheService cache, IEncryptionService encryptionService, ISystemSettingsService systemSettings, IUnitOfWork unitOfWork,
            IAccountUserRepository membershipRepository, IGitHubTeamRepository gitHubTeamRepository, IGitHubAppInstallationRepository appInstallRepository, 
            IProjectUtilityService projectUtility, IAccountService accountService, IAccountEvents accountEvents, ISecurityContext securityContext, 
            IBuildJobService buildJobService, IEventLogService eventLog, ITemplateService templateService)
            : base(cache, encryptionService, projectUtility, buildJobService, templateService)
        {
            this.cache = cache;
            this.encryptionService = encryptionService;
            this.systemSettings = systemSettings;
            this.unitOfWork = unitOfWork;
            this.membershipRepository = membershipRepository;
            this.gitHubTeamRepository = gitHubTeamRepository;
            this.appInstallRepository = appInstallRepository;
            this.accountService = accountService;
            this.accountEvents = accountEvents;
            this.securityContext = securityContext;
            this.buildJobService = buildJobService;
            this.eventLog = eventLog;
        }

        /// <summary>
        /// Gets stored authorization details
        /// </summary>
        public async Task<VcsAuthorization> GetAuthorizationDetails(Account account)
        {
            // This empty object is what callers receive when anything below throws, because the
            // catch swallows every exception, including the ForbiddenException raised for an
            // account with no stored authorization.
            var resultAuthorization = new VcsAuthorization();

            try
            {
                var authorization = GetAuthorization(account);

                // App authorization makes no API call here, so its result carries only the Enabled
                // and AuthMethod values set after this block.
                if (authorization.AuthMethod != "app")
                {
                    var api = this.GetApi(account);

                    // For credentials and personal tokens, a successful user lookup is the check
                    // that the stored secret still works. Scopes are reported as an empty list
                    // because no scope query is made.
                    if (authorization.AuthMethod == "credentials" || authorization.AuthMethod == "token")
                    {
                        var user = await api.GetUser();

                        resultAuthorization = new VcsAuthorization
                        {
                            Enabled = true,
                            AuthMethod = authorization.AuthMethod,
                            Timestamp = authorization.Timestamp,
                            Scopes = new List<string>(),
                            UserName = user?.Username,
                        };
                    }
                    else
                    {
                        // Any other method, meaning "oauth" or an empty value, asks GitHub about
                        // the token using the configured OAuth client id and secret.
                        var gitHubSettings = systemSettings.GetGitHubSettings();

                        resultAuthorization = await api.GetAuthorizationDetails(gitHubSettings.ClientId, gitHubSettings.ClientSecret);
                        resultAuthorization.ClientId = gitHubSettings.ClientId;
                    }
                }

                // Set after every branch, so these two values override whatever the API call
                // returned.
                resultAuthorization.Enabled = true;
                resultAuthorization.AuthMethod = authorization.AuthMethod;
            }
            catch
            {
            }

            return resultAuthorization;
        }

        /// <summary>
        /// Removes stored authorization 
        /// </summary>
        public async Task RevokeAuthorization(Account account)
        {
            var gitHubSettings = systemSettings.GetGitHubSettings();
            var authorization = this.GetAuthorization(account);

            // Only OAuth-style authorizations (or ones with no method recorded) are revoked on
            // GitHub, and only when both client id and secret are configured. A failure is logged
            // and ignored so the local record is still cleared below.
            if ((string.IsNullOrEmpty(authorization.AuthMethod) || authorization.AuthMethod == "oauth") &&  !string.IsNullOrEmpty(gitHubSettings.ClientId) && !string.IsNullOrEmpty(gitHubSettings.ClientSecret))
            {
                try
                {
                    var api = this.GetApi(account);
                    await api.RevokeAuthorization(gitHubSettings.ClientId, gitHubSettings.ClientSecret);
                }
                catch (Exception ex)
                {
                    // ignore
                    Trace.TraceError("Error revoking access to GitHub: {0}", ex.Message);
                }
            }
            else if (authorization.AuthMethod == "app")
            {
                // delete app installations
                foreach (var installation in account.GitHubAppInstallations.ToList())
                {
                    // The ToList copy lets installations be deleted while the account's collection
                    // is being enumerated.
                    appInstallRepository.Delete(installation);
                }
            }

            // Cleared in every branch, and committed together with any installation deletions.
            account.GitHubAuthorizationJson = null;
            unitOfWork.Commit();
        }

        /// <summary>
        /// Replaces the whole stored authorization rather than merging it. Password and token are
        /// encrypted before serialization, and GetAuthorization decrypts them when reading.
        /// </summary>
        public void UpdateAuthorization(Account account, UpdateGitHubAuthorizationRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            var authorization = new GitHubAuthorization
            {
                AuthMethod = request.AuthMethod,
                Username = request.Username,
                Password = encryptionService.Encrypt(request.Password),
                AccessToken = encryptionService.Encrypt(request.AccessToken),
                Timestamp = DateTime.UtcNow
            };

            account.GitHubAuthorizationJson = JsonUtility.Serialize(authorization, false);

            unitOfWork.Commit();
        }

        /// <summary>
        /// Used for the OAuth flow: the method is fixed to "oauth", no username is kept, and any
        /// earlier password is dropped because the record is rebuilt.
        /// </summary>
        public void UpdateAuthorization(Account account, string accessToken)
        {
            var authorization = new GitHubAuthorization
            {
                AuthMethod = "oauth",
                AccessToken = encryptionService.Encrypt(accessToken),
                Password = null, // clear credentials if set
                Timestamp = DateTime.UtcNow
            };

            account.GitHubAuthorizationJson = JsonUtility.Serialize(authorization, false);

            unitOfWork.Commit();
        }

        public async Task AddInstallationFromWebhook(GitHubAppInstallationModel installation)
        {
            // The entry lives for 10 seconds, which matches the polling window in AddInstallation.
            await cache.AddAsync(string.Format(GITHUB_APP_INSTALLATION_CREATED_CACHE_KEY, installation.InstallationId), installation, TimeSpan.FromSeconds(10));
        }

        /// <summary>
        /// Polls the cache up to 10 times, one second apart, for the webhook-delivered details,
        /// because the browser redirect and the webhook can arrive in either order. If nothing
        /// appears within about 10 seconds, the method returns without changing the account.
        /// </summary>
        public async Task AddInstallation(Account account, int installationId)
        {
            // try to query installation created from webhook
            for (int counter = 0; counter < 10; counter++)
            {
                var installation = await cache.GetObjectAsync<GitHubAppInstallationModel>(string.Format(GITHUB_APP_INSTALLATION_CREATED_CACHE_KEY, installationId));

                if (installation != null)
                {
                    this.appInstallRepository.Add(new GitHubAppInstallation
                    {
                        Account = account,
                        InstallationId = installation.InstallationId,
                        TargetId = installation.TargetId,
                        TargetType = installation.TargetType,
                        TargetName = installation.TargetName,
                        AvatarUrl = installation.AvatarUrl,
                        Created = installation.Created,
                    });

                    // The installation row is committed first, and the authorization switches to
                    // "app" in a second commit.
                    unitOfWork.Commit();

                    var authorization = new GitHubAuthorization
                    {
                        AuthMethod = "app",
                        Timestamp = DateTime.UtcNow
                    };

                    account.GitHubAuthorizationJson = JsonUtility.Serialize(authorization, false);

                    unitOfWork.Commit();
                    // The user-details tag embeds the acting user's id in the log text instead of
                    // a name.
                    this.eventLog.Info(EventLogSource.Account, account.AccountId, $"LandeDex App was installed on \"{installation.TargetName}\" GitHub account by <user-details id=\"{this.securityContext.User.UserId}\"></user-details>");

                    return;
                }

                await Task.Delay(TimeSpan.FromSeconds(1));
            }
        }

        public async Task ImportAppInstallations(Account account, string accessToken)
        {
            // Uses the access token passed in, not the account's stored authorization, so it works
            // before the account has any GitHub authorization.
            var api = new GitHubApi(accessToken, null, null, null, null, false);
            var installations = await api.GetUserInstallations();

            // Failing here leaves any existing installations and authorization untouched.
            if (installations.Count == 0)
            {
                throw new ArgumentException("You do not have GitHub accounts with LandeDex App installations.");
            }

            // Importing replaces the whole set: existing rows are deleted and committed before the
            // new ones are added.
            if (account.GitHubAppInstallations.Count > 0)
            {
                // delete all existing app installations
                foreach (var installation in account.GitHubAppInstallations.ToList())
                {
                    appInstallRepository.Delete(installation);
                }

                unitOfWork.Commit();
            }

            foreach (var installation in installations)
            {
                this.appInstallRepository.Add(new GitHubAppInstallation
                {
                    Account = account,
                    InstallationId = installation.InstallationId,
                    TargetId = installation.TargetId,
                    TargetType = installation.TargetType,
                    TargetName = installation.TargetName,
                    AvatarUrl = installation.AvatarUrl,
                    Created = installation.Created,
                });
            }

            // All imported installations are saved in one commit, and the switch to "app"
            // authorization follows in a separate commit.
            unitOfWork.Commit();

            var authorization = new GitHubAuthorization
            {
                AuthMethod = "app",
                Timestamp = DateTime.UtcNow
            };

            account.GitHubAuthorizationJson = JsonUtility.Serialize(authorization, false);

            unitOfWork.Commit();
            this.eventLog.Info(EventLogSource.Account, account.AccountId, $"<user-details id=\"{this.securityContext.User.UserId}\"></user-details> imported existing LandeDex GitHub App installations", $"GitHub accounts: {string.Join(", ", installations.Select(i => i.TargetName))}");
        }

        /// <summary>
        /// One GitHub installation id can be linked to several accounts, so every matching row is
        /// removed before each affected account is updated.
        /// </summary>
        public async Task DeleteInstallation(int installationId)
        {
            var installations = appInstallRepository.GetMany(i => i.InstallationId == installationId).ToList();
            // Distinct is evaluated lazily over the in-memory list, so the deletions below do not
            // change which account ids are visited.
            var accountIds = installations.Select(a => a.AccountId).Distinct();
            // Ends up holding the target name of the last deleted row, and that name is used in
            // every account's log entry.
            string installationTargetName = "";

            foreach(var installation in installations)
            {
                installationTargetName = installation.TargetName;
                appInstallRepository.Delete(installation);
            }

            this.unitOfWork.Commit();

            foreach (var accountId in accountIds)
            {
                var account = accountService.GetAccount(accountId);

                // Checked after the commit, so only accounts left with no installations lose their
                // authorization. For example, an account that had installations 5 and 7 and loses
                // 5 keeps "app" authorization.
                if (account.GitHubAppInstallations.Count == 0)
                {
                    account.GitHubAuthorizationJson = null;
                    this.unitOfWork.Commit();
                }

                // Subscribers are told whether GitHub stays enabled for the account, which depends
                // on whether any installations remain.
                await accountEvents.AuthorizationUpdated(accountId, new AuthorizationUpdatedEventArgs
                {
                    AccountId = accountId,
                    ProviderName = "gitHub",
                    Enabled = account.GitHubAppInstallations.Count > 0
                });

                this.eventLog.Info(EventLogSource.Account, accountId, $"LandeDex App uninstalled from \"{installationTargetName}\" GitHub account");
            }
        }

        public Task<IList<VcsRepository>> GetChildRepositories(Account account, string parentRepositoryName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// For app authorization, teams are collected only from installations on organizations,
        /// each queried with its own installation token, so installations on user accounts
        /// contribute nothing. Other methods use one user-level API call.
        /// </summary>
        public async Task<IList<VcsTeam>> GetOrganizationsTeams(Account account)
        {
            // is the client using new GitHub App authorization method?
            if (this.IsAppAuthorization(account))
            {
                var teams = new List<VcsTeam>();

                foreach(var installation in account.GitHubAppInstallations.Where(i => i.TargetType == "organization"))
                {
                    var installationToken = await GetInstallationToken(account, installation);
                    var api = new GitHubApi(null, installationToken, null, null, null, false);

                    teams.AddRange(await api.GetInstallationTeams(installation.TargetName));
                }

                return teams;
            }
            else
            {
                var api = this.GetApi(account);

                return await api.GetUserOrganizationsTeams();
            }
        }

        #region GitHubServiceBase Members

        /// <summary>
        /// Returns instance of the GitHub API based on stored authorization
        /// </summary>
        public override IGitHubApi GetApi(Account account)
        {
            // Decrypts the stored secrets through GetAuthorization, which throws
            // ForbiddenException when the account has no authorization.
            var authorization = this.GetAuthorization(account);

            if (authorization.AuthMethod == "credentials")
            {
                // Only "credentials" uses username and password. Every other method, including
                // "token" and "oauth", falls through to the access-token client.
                return new GitHubApi(null, null, null, authorization.Username, authorization.Password, false);
            }
            else
            {
                // access token auth    
                return new GitHubApi(authorization.AccessToken, null, null, null, null, false);
            }
        }

        /// <summary>
        /// The installation is chosen by the owner part of the repository name, so "owner/repo"
        /// looks up the token for "owner".
        /// </summary>
        public override async Task<IGitHubApi> GetApi(Account account, string repositoryName)
        {
            var installationToken = await GetInstallationToken(account, repositoryName.Split('/').First());

            return new GitHubApi(null, installationToken, null, null, null, false);
        }

        /// <summary>
        /// Returns authorization details in form <username>=<password> or access token
        /// </summary>
        public override async Task<string> GetShallowCloneCredentials(Project project)
        {
            // Runs before the app check, so an account with no authorization throws
            // ForbiddenException here rather than returning a value.
            var authorization = this.GetAuthorization(project.Account);

            if (IsAppAuthorization(project.Account))
            {
                var installationToken = await GetInstallationToken(project.Account, project.RepositoryName.Split('/').First());

                // Results use a name=secret form. For an app installation the name is
                // x-access-token and the secret is the installation token for the repository
                // owner.
                return $"x-access-token={installationToken}";
            }
            else if (authorization.AuthMethod == "credentials")
            {
                // Credentials come back decrypted, as username=password.
                return $"{authorization.Username}={authorization.Password}";
            }
            else
            {
                // access token auth    
                return authorization.AccessToken;
            }
        }

        /// <summary>
        /// Reads the JSON without decrypting and returns false instead of throwing when no
        /// authorization is stored.
        /// </summary>
        public override bool IsAppAuthorization(Account account)
        {
            var authorization = this.GetAuthorizationInternal(account);

            return authorization != null && authorization.AuthMethod == "app";
        }
        #endregion

        #region IGitHubService Members

        /// <summary>
        /// Returns stored authorization details
        /// </summary>
        public GitHubAuthorization GetAuthorization(Account account)
        {
            var authorization = this.GetAuthorizationInternal(account);

            if (authorization != null)
            {
                // Decryption works on the freshly deserialized copy, so the account's stored JSON
                // keeps the encrypted values.
                authorization.AccessToken = encryptionService.Decrypt(authorization.AccessToken);
                authorization.Password = encryptionService.Decrypt(authorization.Password);

                return authorization;
            }

            throw new ForbiddenException("GitHub authorization required.");
        }

        /// <summary>
        /// Returns null when no JSON is stored, leaving callers to decide between throwing and
        /// treating the account as unauthorized.
        /// </summary>
        private GitHubAuthorization GetAuthorizationInternal(Account account)
        {
            if (account.GitHubAuthorizationJson != null)
            {
                return JsonUtility.Deserialize<GitHubAuthorization>(account.GitHubAuthorizationJson);
            }

            return null;
        }

        /// <summary>
        /// Returns OAuth client ID and other details required to user for authorization with GitHub
        /// </summary>
        public override IGitHubSystemSettings GetGitHubSystemSettings()
        {
            var gitHubSettings = this.systemSettings.GetGitHubSettings();

            return gitHubSettings;
        }

        /// <summary>
        /// Validates payload signature received with webhook request
        /// </summary>
        public void ValidateWebhookPayload(string payload, string webhookSecret, string requestSignatureWithPrefix)
        {
            // The header value is expected as this prefix followed by the hex HMAC, for example
            // "sha1=" plus 40 hex characters.
            const string SignaturePrefix = "sha1=";

            // The prefix is matched case-insensitively. A value without it skips hashing and goes
            // straight to the exception below.
            if (requestSignatureWithPrefix.StartsWith(SignaturePrefix, StringComparison.OrdinalIgnoreCase))
            {
                string sentSignature = requestSignatureWithPrefix.Substring(SignaturePrefix.Length);

                byte[] secretBytes = Encoding.UTF8.GetBytes(webhookSecret);
                byte[] payloadBytes = Encoding.UTF8.GetBytes(payload);

                using (var hmSha1 = new HMACSHA1(secretBytes))
                {
                    // Hashes the raw UTF-8 payload with the webhook secret as key, so the payload
                    // must be the exact request body text.
                    string hash = ByteUtils.ToHexString(hmSha1.ComputeHash(payloadBytes));

                    // String.Equals is ordinal and case-sensitive, so the sent hex must use the
                    // same letter case as ByteUtils.ToHexString produces.
                    if (hash.Equals(sentSignature))
                    {
                        return;
                    }
                }
            }

            // A missing prefix and a mismatched signature both end here with the same exception.
            throw new ArgumentException("Invalid webhook signature");
        }
        #endregion
    }
}
