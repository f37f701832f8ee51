/*
 * Connects a LandeDex account to GitHub repositories, either through a GitHub App installation or
 * through the account's own credentials, and runs the repository work for projects and builds.
 * Almost every public method first calls IsAppAuthorization and then picks one of two GetApi
 * overloads: the repository-scoped async one for App accounts, the synchronous account-wide one
 * otherwise. AddProject and RemoveProject set up and remove a deploy key and a webhook.
 * GetCloneSettings builds the clone URL and credentials for a build job. GetAppJwtToken and
 * GetInstallationToken mint App installation tokens and cache them per installation, and the
 * repository listing and HTTPS clone paths use them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Services
{
    /// <summary>
    /// Subclasses supply the authorization check, the API clients, the shallow-clone credentials
    /// and the App settings, so the shared flows here work against either deployment.
    /// </summary>
    public abstract class GitHubServiceBase
    {
        /// <summary>
        /// Generates and decrypts project SSH deploy keys and imports the App's PEM private key for
        /// JWT signing.
        /// </summary>
        IEncryptionService encryptionService;
        IProjectUtilityService projectUtility;
        /// <summary>
        /// Holds installation tokens under a per-account, per-installation key until shortly before
        /// GitHub expires them.
        /// </summary>
        ICacheService cache;
        IBuildJobService buildJobService;
        ITemplateService templateService;

        public abstract bool IsAppAuthorization(Account account);
        public abstract IGitHubApi GetApi(Account account);
        public abstract Task<IGitHubApi> GetApi(Account account, string repositoryName);
        public abstract Task<string> GetShallowCloneCredentials(Project project);
        public abstract IGitHubSystemSettings GetGitHubSystemSettings();

        public GitHubServiceBase(ICacheService cache, IEncryptionService encryptionService, IProjectUtilityService projectUtility,
             IBuildJobService buildJobService, ITemplateService templateService)
        {
            this.cache = cache;
            this.encryptionService = encryptionService;
            this.projectUtility = projectUtility;
            this.buildJobService = buildJobService;
            this.templateService = templateService;
        }

        public async Task<VcsRepository> GetRepository(Account account, string repositoryName)
        {
            // App accounts need a client scoped to the repository's installation, so the async
            // overload is awaited. Other accounts use one client for the whole account.
            IGitHubApi api = IsAppAuthorization(account)
                ? await GetApi(account, repositoryName)
                : GetApi(account);
            
            return await api.GetRepository(repositoryName);
        }

        public async Task<IList<VcsRepository>> GetRepositories(Account account)
        {
            // An App sees only the repositories granted to each installation, so the code fetches
            // one token per installation and appends the results. Duplicates across installations
            // are not removed.
            if (IsAppAuthorization(account))
            {
                List<VcsRepository> repos = new List<VcsRepository>();
                foreach (GitHubAppInstallation installation in account.GitHubAppInstallations)
                {
                    Vcs.GitHub.GitHubApi api = new Vcs.GitHub.GitHubApi(accessToken: await GetInstallationToken(account, installation));
                    repos.AddRange(await api.GetInstallationRepositories());
                }
                return repos;
            }
            else
            {
                return await GetApi(account).GetUserRepositories();
            }
        }

        /// <summary>
        /// Enterprise forces SSH cloning and a deploy key even for public repositories. It is false
        /// here, so only a subclass override switches those paths on.
        /// </summary>
        protected virtual bool IsGitHubEnterprise
        {
            get { return false; }
        }

        public async Task AddProject(Project project)
        {
            bool isGitHubApp = IsAppAuthorization(project.Account);

            IGitHubApi api = isGitHubApp
                ? await GetApi(project.Account, project.RepositoryName)
                : GetApi(project.Account);

            var repository = await api.GetRepository(project.RepositoryName);

            // These project fields are set before the deploy key and webhook steps. They are
            // already changed if a later step throws.
            project.IsGitHubApp = isGitHubApp;
            project.IsPrivateRepository = repository.IsPrivate;
            project.RepositoryBranch = repository.MasterBranch;
            project.RepositoryScm = "git";

            // A deploy key is generated for App projects too, but it is registered on GitHub only
            // for non-App accounts.
            if (project.IsPrivateRepository || IsGitHubEnterprise)
            {
                SshKey key = encryptionService.GenerateSshKey();
                project.RepositoryDeployKey = new ProjectDeployKey
                {
                    PrivateKey = key.PrivateKey,
                    PublicKey = key.PublicKey
                };

                if (!isGitHubApp)
                {
                    try
                    {
                        string keyTitle = "LandeDex project " + project.Name;
                        await api.AddRepositoryKey(project.RepositoryName, keyTitle, key.PublicKey);
                    }
                    catch (Exception ex)
                    {
                        // A failed deploy-key upload aborts with a BusinessLogicException, because
                        // without the key a private repository cannot be cloned over SSH.
                        System.Diagnostics.Trace.TraceWarning("Error adding SSH key to {0} GitHub repository: {1}", project.RepositoryName, ex);
                        throw new BusinessLogicException("Error adding SSH key to GitHub repository: {0}", ex.Message);
                    }
                }
            }

            if (!isGitHubApp)
            {
                try
                {
                    // Webhook failures are only traced, so adding the project still succeeds.
                    await api.AddWebHook(project.RepositoryName, this.projectUtility.GetWebhookUrl(project));
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceWarning("Error adding web hook to {0} GitHub repository: {1}", project.RepositoryName, ex);
                }
            }
        }

        public async Task RemoveProject(Project project)
        {
            // App installations need no per-repository deploy key or webhook, so there is nothing
            // to remove.
            if (IsAppAuthorization(project.Account))
                return;

            IGitHubApi api = GetApi(project.Account);

            try
            {
                // This call only probes access. If the repository is gone or unreachable, cleanup
                // is skipped silently instead of failing the removal.
                await api.GetRepository(project.RepositoryName);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("GitHub repository {0} not found or access denied: {1}", project.RepositoryName, ex);
                return;
            }

            if (project.IsPrivateRepository || IsGitHubEnterprise)
            {
                if (project.RepositoryDeployKey != null)
                {
                    // deleting repository deploy key
                    IList<VcsRepoKey> keys = await api.GetRepositoryKeys(project.RepositoryName);

                    // The stored public key is decrypted before it is compared with the keys
                    // GitHub returns. SingleOrDefault throws if more than one GitHub key matches,
                    // and this lookup sits outside any try block.
                    var publicKey = this.encryptionService.Decrypt(project.RepositoryDeployKey.PublicKey);
                    var aeKey = keys.SingleOrDefault(k => k.Key == publicKey);

                    if (aeKey != null)
                    {
                        try
                        {
                            await api.DeleteRepositoryKey(project.RepositoryName, aeKey.Id);
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Trace.TraceError("Error deleting SSH key from {0} GitHub repository: {1}", project.RepositoryName, ex);
                        }
                    }
                }
            }

            try
            {
                IList<VcsWebHook> hooks = await api.GetWebHooks(project.RepositoryName);
                // The webhook is matched by comparing its URL case-insensitively with the URL that
                // AddProject registered. Every error in this block, including duplicate matches,
                // is only traced.
                VcsWebHook hook = hooks.SingleOrDefault(h => h.Url.Equals(this.projectUtility.GetWebhookUrl(project),
                    StringComparison.InvariantCultureIgnoreCase));

                if (hook != null)
                {
                    await api.DeleteWebHook(project.RepositoryName, hook.Id);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("Error deleting web hook from {0} GitHub repository: {1}", project.RepositoryName, ex);
            }
        }

        public async Task<VcsCommit> GetPullRequestCommit(Project project, string pullRequestId)
        {
            var api = IsAppAuthorization(project.Account)
                ? await GetApi(project.Account, project.RepositoryName)
                : GetApi(project.Account);

            return await api.GetPullRequest(project.RepositoryName, pullRequestId);
        }

        public async Task<bool> BranchPullRequestsExist(Project project, string headBranch)
        {
            var api = IsAppAuthorization(project.Account)
                ? await GetApi(project.Account, project.RepositoryName)
                : GetApi(project.Account);
            return await api.BranchPullRequestsExist(project.RepositoryName, headBranch);
        }

        public async Task<VcsCommit> GetCommit(Project project, string commitId)
        {
            IGitHubApi api = IsAppAuthorization(project.Account)
                ? await GetApi(project.Account, project.RepositoryName)
                : GetApi(project.Account);

            return await api.GetCommit(project.RepositoryName, commitId);
        }

        public async Task<VcsCommit> GetLastCommit(Project project, string branchName)
        {
            IGitHubApi api = IsAppAuthorization(project.Account)
                ? await GetApi(project.Account, project.RepositoryName)
                : GetApi(project.Account);

            return await api.GetLastCommit(project.RepositoryName, branchName);
        }

        public async Task<string> GetFileContents(Project project, string fileName, string rev, string pullRequestHeadRepository)
        {
            IGitHubApi api = IsAppAuthorization(project.Account)
                ? await GetApi(project.Account, project.RepositoryName)
                : GetApi(project.Account);

            return await api.GetFileContents(project.RepositoryName, fileName, rev);
        }

        /// <summary>
        /// Chooses between a zipball download (shallow clone) and a git URL. Extra data is appended
        /// after a ';' separator: the credentials for a private shallow clone, or the clone depth.
        /// </summary>
        public virtual async Task<RepositoryCloneSettings> GetCloneSettings(BuildJob job)
        {
            RepositoryCloneSettings cloneSettings = new RepositoryCloneSettings();

            Build build = job.Build;
            Project project = build.Project;
            bool isGitHubApp = IsAppAuthorization(project.Account);

            BuildConfigurationModel buildConfig = await buildJobService.GetBuildJobConfiguration(job, true);

            string cloneUrl;

            if (buildConfig.ShallowClone)
            {
                cloneUrl = $"https://api.github.com/repos/{project.RepositoryName}/zipball/{build.CommitId}";
                if (project.IsPrivateRepository)
                {
                    string credentials = await GetShallowCloneCredentials(project);

                    cloneUrl += ";" + credentials;
                }

                cloneSettings.CloneUrl = cloneUrl;
            }
            else
            {
                string username = null;
                string password = null;

                // SSH is chosen for private non-App repositories unless ForceHttpsClone is set,
                // and always on Enterprise. It relies on the deploy key from AddProject.
                if ((project.IsPrivateRepository && !buildConfig.ForceHttpsClone && !isGitHubApp) || IsGitHubEnterprise)
                {
                    cloneSettings.RequireSsh = true;
                    cloneUrl = $"git@github.com:{project.RepositoryName}.git";
                }
                else if (project.IsPrivateRepository && (buildConfig.ForceHttpsClone || isGitHubApp))
                {
                    cloneUrl = $"https://github.com/{project.RepositoryName}.git";

                    if (isGitHubApp)
                    {
                        // App clones over HTTPS use the installation token as the password. The
                        // token comes from the installation named by the owner part of the
                        // repository name, so "owner/repo" gives "owner".
                        username = "x-access-token";
                        password = await GetInstallationToken(project.Account, project.RepositoryName.Split('/').First());
                    }
                    else
                    {
                        string shallowCloneCredentials = await GetShallowCloneCredentials(project);
                        // Credentials in the form "user=secret" split into a username and a
                        // password. Any other value becomes the username, paired with the fixed
                        // password "x-oauth-basic".
                        if (shallowCloneCredentials.Contains("="))
                        {
                            string[] splittedCredentials = shallowCloneCredentials.Split('=');
                            username = splittedCredentials[0];
                            password = splittedCredentials[1];
                        }
                        else
                        {
                            username = shallowCloneCredentials;
                            password = "x-oauth-basic";
                        }
                    }

                    cloneSettings.Username = username;
                    cloneSettings.Password = password;
                }
                else
                {
                    cloneUrl = $"https://github.com/{project.RepositoryName}.git";
                }

                if (buildConfig.CloneDepth != null && buildConfig.CloneDepth > 0)
                {
                    cloneUrl += ";" + (buildConfig.CloneDepth);
                }

                cloneSettings.CloneUrl = cloneUrl;
            }

            return cloneSettings;
        }

        public async Task SetCommitStatus(Build build, string buildUrl, string state, string description,
            CommitStatusTemplateData commitStatusTemplateData, string pullRequestHeadRepository)
        {
            var customContextName = build.Project.CommitStatusContextName;

            // The project's custom status context is rendered as a template only when template
            // data is supplied. Otherwise the raw name is passed through, and it may be null or
            // empty.
            if (!string.IsNullOrEmpty(customContextName) && commitStatusTemplateData != null)
                customContextName = await templateService.Render(customContextName, commitStatusTemplateData);

            var project = build.Project;
            var api = IsAppAuthorization(project.Account)
                ? await GetApi(project.Account, project.RepositoryName)
                : GetApi(project.Account);

            await api.CreateCommitStatus(
                build.Project.RepositoryName,
                build.PullRequestHeadCommitId ?? build.CommitId, state, buildUrl, description,
                pullRequest: !string.IsNullOrEmpty(build.PullRequestId),
                contextName: customContextName);
        }

        /// <summary>
        /// Builds the RS256-signed JWT that authenticates as the GitHub App itself when requesting
        /// installation tokens. With an iat of 1000, exp is 1540, so the JWT is valid for nine
        /// minutes.
        /// </summary>
        protected string GetAppJwtToken(int appId, string pemPrivateKey)
        {
            RSACryptoServiceProvider privateKey = encryptionService.ImportRsaPrivateKeyFromPem(pemPrivateKey);
            var iat = Convert.ToInt64(JWT.UnixEpoch.GetSecondsSince(DateTime.UtcNow));
            var payload = new Dictionary<string, object>()
            {
                { "iat", iat },
                { "exp", iat + 540 },
                { "iss", appId }
            };

            var algorithm = new JwtRsaPrivateKeyAlgorithm(privateKey);
            var serializer = new JWT.Serializers.JsonNetSerializer();
            var urlEncoder = new JWT.JwtBase64UrlEncoder();
            var encoder = new JWT.JwtEncoder(algorithm, serializer, urlEncoder);

            return encoder.Encode(payload, "RS256");
        }

        protected Task<string> GetInstallationToken(Account account, string installationTargetName)
        {
            // The installation is matched by target name, ignoring case. SingleOrDefault throws if
            // two installations share a name, and a missing one raises a plain Exception.
            GitHubAppInstallation installation = account.GitHubAppInstallations
                .SingleOrDefault(inst => inst.TargetName.Equals(installationTargetName, StringComparison.OrdinalIgnoreCase));

            if (installation == null)
                throw new Exception($"LandeDex GitHub App is not installed for account \"{installationTargetName}\".");

            return GetInstallationToken(account, installation);
        }

        protected async Task<string> GetInstallationToken(Account account, GitHubAppInstallation installation)
        {
            // The key includes the account id, the target name and the installation id, so each
            // installation's token is cached on its own.
            var cacheKeyName = $"GITHUB_APP_INSTALLATION_TOKEN_{account.AccountId}_{installation.TargetName}_{installation.InstallationId}";
            string cachedToken = await cache.GetStringAsync(cacheKeyName);
            if (!string.IsNullOrEmpty(cachedToken))
                return cachedToken;

            var systemSettings = GetGitHubSystemSettings();
            string jwtToken = GetAppJwtToken(systemSettings.AppId, systemSettings.AppPrivateKey);

            // No access token is given here, because the installation-token endpoint is
            // authenticated with the App JWT alone.
            Vcs.GitHub.GitHubApi gitHubApi = new Vcs.GitHub.GitHubApi(accessToken: null, jwtToken);
            var token = await gitHubApi.GetInstallationToken(installation.InstallationId);
            // The cache lifetime is the token's remaining validity: a token that expires in 60
            // minutes is cached for 60 minutes.
            await cache.AddAsync(cacheKeyName, token.Token, token.Expires - DateTime.UtcNow);
            return token.Token;
        }
    }
}
