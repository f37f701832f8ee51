/*
 * Connects projects to Stash, using either system-wide settings or a per-account authorization
 * stored as encrypted JSON on the account. GetAuthorizationInternal and
 * UpdateAuthorizationInternal are the read and write halves of that JSON. The first decrypts
 * fields and, on first use, creates and saves a signing key and consumer key; the second encrypts
 * a clone and commits it. GetApi combines the account's auth method, credentials and OAuth token
 * with the URL and keys chosen by GetAuthorizationSettings to build the StashApi client used by
 * the repository, commit and file methods. Adding and removing a project registers or removes a
 * deploy key and a webhook on the repository.
 */
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Utilities;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Landedex.Vcs.Stash;

namespace Landedex.Services
{
    public class StashService : IStashService, ISourceControlProvider
    {
        private IEncryptionService encryptionService;
        private IApplicationSettings settings;
        private IUnitOfWork unitOfWork;
        private ISystemSettingsService systemSettings;
        private IProjectUtilityService projectUtility;
        private IBuildJobService buildJobService;

        public StashService(IEncryptionService encryptionService, IApplicationSettings settings, IUnitOfWork unitOfWork, ISystemSettingsService systemSettings, IProjectUtilityService projectUtility, IBuildJobService buildJobService)
        {
            this.encryptionService = encryptionService;
            this.settings = settings;
            this.unitOfWork = unitOfWork;
            this.systemSettings = systemSettings;
            this.projectUtility = projectUtility;
            this.buildJobService = buildJobService;
        }

        /// <summary>
        /// System settings win whenever their Url is non-empty, and only then is WebhookAllowedIPs
        /// filled. Otherwise the account's own values are used, and the first such read may create
        /// and save a new key. Slashes are trimmed from both ends of the URL, so "host/stash/"
        /// becomes "host/stash".
        /// </summary>
        public StashAuthorizationSettings GetAuthorizationSettings(Account account)
        {
            var authorizationSettings = new StashAuthorizationSettings();

            var systemAuthorization = systemSettings.GetStashSettings();
            if (!string.IsNullOrEmpty(systemAuthorization.Url))
            {
                authorizationSettings.Url = systemAuthorization.Url;
                authorizationSettings.ConsumerKey = systemAuthorization.ConsumerKey;
                authorizationSettings.SigningKey = systemAuthorization.SigningKey;
                authorizationSettings.WebhookAllowedIPs = systemAuthorization.WebhookAllowedIPs;
            }
            else
            {
                var authorization = GetAuthorizationInternal(account);
                authorizationSettings.Url = authorization.Url;
                authorizationSettings.ConsumerKey = authorization.ConsumerKey;
                authorizationSettings.SigningKey = authorization.SigningKey;
            }

            if (authorizationSettings.Url != null)
            {
                authorizationSettings.Url = authorizationSettings.Url.Trim('/');
            }

            return authorizationSettings;
        }

        /// <summary>
        /// This always uses the account's own key, never system settings. The signing key XML is
        /// loaded into RSA, and its public part is exported as X.509 alongside the consumer key.
        /// </summary>
        public StashApplicationLinkDetails GetApplicationLinkDetails(Account account)
        {
            var authorization = GetAuthorizationInternal(account);

            var rsa = new RSACryptoServiceProvider();
            rsa.FromXmlStringCore(authorization.SigningKey);

            return new StashApplicationLinkDetails
            {
                ConsumerKey = authorization.ConsumerKey,
                PublicKey = encryptionService.ExportPublicKeyToX509(rsa)
            };
        }

        public StashAuthorization GetAuthorization(Account account)
        {
            var authorization = GetAuthorizationInternal(account);

            // After any read the stored JSON exists, so only the auth method shows whether the
            // account was actually authorized. A blank method throws ForbiddenException.
            if (String.IsNullOrWhiteSpace(authorization.AuthMethod))
            {
                throw new ForbiddenException("Stash authorization required.");
            }

            return authorization;
        }

        /// <summary>
        /// Returns a decrypted copy and never returns null. With no stored JSON, it creates a
        /// 2048-bit RSA key and a consumer key of "landedex-" plus 5 random characters, and commits
        /// them, so a read can write to the database.
        /// </summary>
        private StashAuthorization GetAuthorizationInternal(Account account)
        {
            var json = account.StashAuthorizationJson;

            StashAuthorization authorization = null;
            if (json != null)
            {
                authorization = JsonUtility.Deserialize<StashAuthorization>(json);
                authorization.Password = encryptionService.Decrypt(authorization.Password);
                authorization.ConsumerKey = encryptionService.Decrypt(authorization.ConsumerKey);
                authorization.SigningKey = encryptionService.Decrypt(authorization.SigningKey);
                authorization.OAuthToken = encryptionService.Decrypt(authorization.OAuthToken);
            }
            else
            {
                var rsa = new RSACryptoServiceProvider(2048);
                var xmlString = rsa.ToXmlStringCore(true);

                authorization = new StashAuthorization
                {
                    ConsumerKey = "landedex-" + StringExtensions.GenerateRandomString(5),
                    SigningKey = xmlString
                };

                // Saving at once keeps the generated consumer key and signing key stable, so the
                // public key shown by GetApplicationLinkDetails matches later signing. Without
                // this, every read would produce a new key pair.
                UpdateAuthorizationInternal(account, authorization);
            }

            return authorization;
        }

        /// <summary>
        /// Overwrites URL, auth method, username and password from the request, and keeps the
        /// stored consumer key, signing key and OAuth token. The password arrives in plain text and
        /// is encrypted on save.
        /// </summary>
        public void UpdateAuthorization(Account account, StashAuthorizationRequest request)
        {
            var authorization = GetAuthorizationInternal(account);

            if (authorization == null)
                return;

            authorization.Url = request.Url;
            authorization.AuthMethod = request.AuthMethod;
            authorization.Username = request.Username;
            authorization.Password = request.Password;

            UpdateAuthorizationInternal(account, authorization);
        }

        /// <summary>
        /// Stores the token and switches the auth method to "oauth"; URL, username and password are
        /// kept as they were.
        /// </summary>
        public void UpdateAuthorization(Account account, string oauthToken)
        {
            var authorization = GetAuthorizationInternal(account);

            if (authorization == null)
                return;

            authorization.OAuthToken = oauthToken;
            authorization.AuthMethod = "oauth";

            UpdateAuthorizationInternal(account, authorization);
        }

        private void UpdateAuthorizationInternal(Account account, StashAuthorization origAuthorization)
        {
            if (origAuthorization == null)
            {
                throw new ArgumentNullException("origAuthorization");
            }

            // clone first to keep local copies unencrypted for workers that might use them...
            var authorization = origAuthorization.DeepClone();

            // Only trailing slashes are trimmed in storage; GetAuthorizationSettings trims both
            // ends on read.
            if (authorization.Url != null)
            {
                authorization.Url = authorization.Url.TrimEnd('/');
            }

            // These are the same fields GetAuthorizationInternal decrypts. Url, AuthMethod and
            // Username stay readable in the JSON.
            authorization.ConsumerKey = encryptionService.Encrypt(authorization.ConsumerKey);
            authorization.SigningKey = encryptionService.Encrypt(authorization.SigningKey);
            authorization.OAuthToken = encryptionService.Encrypt(authorization.OAuthToken);

            authorization.Password = encryptionService.Encrypt(authorization.Password);
            // The timestamp is set on the stored copy only, so the caller's object keeps its old
            // value until it is read again.
            authorization.Timestamp = DateTimeOffset.UtcNow;

            account.StashAuthorizationJson = JsonUtility.Serialize(authorization, false);

            unitOfWork.Commit();
        }

        /// <summary>
        /// Credentials and the OAuth token come from the account, while the URL, consumer key and
        /// signing key may come from system settings, so both reads are needed. This throws
        /// ForbiddenException when the account has no auth method.
        /// </summary>
        public IStashApi GetApi(Account account)
        {
            var authorization = GetAuthorization(account);
            var authorizationSettings = GetAuthorizationSettings(account);

            var rsa = new RSACryptoServiceProvider();
            rsa.FromXmlStringCore(authorizationSettings.SigningKey);

            string stashUsername = null;
            string stashPassword = null;
            // Username and password are passed only for "basic". For "oauth" or any other method
            // they stay null, and the client is built without them.
            if (authorization.AuthMethod == "basic")
            {
                stashUsername = authorization.Username;
                stashPassword = authorization.Password;
            }

            return new StashApi(authorizationSettings.Url, stashUsername, stashPassword, authorizationSettings.ConsumerKey, authorization.OAuthToken, rsa);
        }

        /// <summary>
        /// Any failure, including a missing auth method or a failed user lookup, returns a default
        /// VcsAuthorization instead of throwing. The user name shown comes from Stash, not from the
        /// stored username.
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

        public Task RevokeAuthorization(Account account)
        {
            // Clearing the JSON also drops the generated keys, so the next read creates a new
            // consumer key and signing key.
            account.StashAuthorizationJson = null;
            unitOfWork.Commit();

            return Task.FromResult(0);
        }

        public Task<VcsRepository> GetRepository(Account account, string repositoryName)
        {
            return GetApi(account).GetRepository(repositoryName);
        }

        public Task<IList<VcsRepository>> GetRepositories(Account account)
        {
            return GetApi(account).GetRepositories();
        }

        [ExcludeFromCodeCoverage(Justification = "Not implemented")]
        public Task<IList<VcsRepository>> GetChildRepositories(Account account, string parentRepositoryName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Visibility, default branch and SCM type are copied from the repository on the server.
        /// Deploy keys are created only for private repositories.
        /// </summary>
        public async Task AddProject(Project project)
        {
            var api = GetApi(project.Account);
            var repository = await api.GetRepository(project.RepositoryName);
            project.IsPrivateRepository = repository.IsPrivate;
            project.RepositoryBranch = repository.MasterBranch;
            project.RepositoryScm = repository.ScmType;

            if (project.IsPrivateRepository)
            {
                var sshKey = encryptionService.GenerateSshKey();

                // The key is set on the project before the upload. If the upload throws, the
                // project still holds the key, and the error is rethrown as
                // BusinessLogicException.
                project.RepositoryDeployKey = new ProjectDeployKey
                {
                    PrivateKey = sshKey.PrivateKey,
                    PublicKey = sshKey.PublicKey
                };

                try
                {
                    var label = "LandeDex project " + project.Name;
                    await api.AddRepositoryKey(project.RepositoryName, label, sshKey.PublicKey);
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning("Error adding SSH key to {0} Stash repository: {1}", project.RepositoryName, ex);
                    throw new BusinessLogicException("Error adding SSH key to Stash repository.", ex);
                }
            }

            // A webhook failure is only logged, so the project is still added.
            try
            {
                await api.AddWebHook(project.RepositoryName, projectUtility.GetWebhookUrl(project));
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("Error adding web hook to {0} Stash repository: {1}", project.RepositoryName, ex);
            }
        }

        /// <summary>
        /// If the repository cannot be fetched, the method logs and returns without removing keys
        /// or the webhook.
        /// </summary>
        public async Task RemoveProject(Project project)
        {
            var api = GetApi(project.Account);

            try
            {
                await api.GetRepository(project.RepositoryName);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Stash repository {0} not found or access denied: {1}", project.RepositoryName, ex);
                return;
            }

            if (project.IsPrivateRepository && project.RepositoryDeployKey != null)
            {
                // removing SSH key

                var keys = await api.GetRepositoryKeys(project.RepositoryName);

                // The stored public key is decrypted before it is compared with the server's keys.
                // SingleOrDefault throws if more than one key matches, and a key that is absent is
                // simply skipped.
                var publicKey = encryptionService.Decrypt(project.RepositoryDeployKey.PublicKey);
                var key = keys.SingleOrDefault(k => k.Key == publicKey);

                if (key != null)
                {
                    try
                    {
                        await api.DeleteRepositoryKey(project.RepositoryName, key.Id);
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError("Error deleting SSH key from {0} Stash repository: {1}", project.RepositoryName, ex);
                    }
                }
            }

            // deleting web hook
            try
            {
                // The hook is identified by the URL GetWebhookUrl gives for the project, as when
                // it was added; failures are only logged.
                await api.DeleteWebHook(project.RepositoryName, projectUtility.GetWebhookUrl(project));
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error deleting web hook from {0} Stash repository: {1}", project.RepositoryName, ex);
            }
        }

        public Task<VcsCommit> GetCommit(Project project, string commitId)
        {
            return GetApi(project.Account).GetCommit(project.RepositoryName, commitId);
        }

        public Task<VcsCommit> GetLastCommit(Project project, string branchName)
        {
            return GetApi(project.Account).GetLastCommit(project.RepositoryName, branchName);
        }

        [ExcludeFromCodeCoverage(Justification = "Not implemented")]
        public Task<VcsCommit> GetPullRequestCommit(Project project, string pullRequestId)
        {
            throw new NotImplementedException("Stash pull requests are not supported by LandeDex yet.");
        }
        
        [ExcludeFromCodeCoverage(Justification = "Not implemented")]
        public Task<bool> BranchPullRequestsExist(Project project, string headBranch)
        {
            throw new NotImplementedException();
        }

        public Task<string> GetFileContents(Project project, string fileName, string rev, string pullRequestHeadRepository)
        {
            return GetApi(project.Account).GetFileContents(project.RepositoryName, fileName, rev);
        }

        public async Task<RepositoryCloneSettings> GetCloneSettings(BuildJob job)
        {
            var cloneSettings = new RepositoryCloneSettings();

            var build = job.Build;
            var project = build.Project;

            var configuration = await buildJobService.GetBuildJobConfiguration(job, true);

            var authorizationSettings = GetAuthorizationSettings(project.Account);

            // The host comes from the settings URL; a null or relative URL makes the Uri
            // constructor throw.
            var hostname = new Uri(authorizationSettings.Url).Host;

            string cloneUrl = null;
            // Private repositories get SSH and a URL of the form git@host:name.git, while public
            // ones use {Url}/scm/name.git. For repository "PRJ/app" on host H, these are
            // git@H:PRJ/app.git and {Url}/scm/PRJ/app.git.
            if (project.IsPrivateRepository)
            {
                cloneSettings.RequireSsh = true;
                cloneUrl = $"git@{hostname}:{project.RepositoryName}.git";
            }
            else
            {
                cloneUrl = $"{authorizationSettings.Url}/scm/{project.RepositoryName}.git";
            }

            // A positive clone depth is appended after a semicolon, so 10 gives "...app.git;10". A
            // null, zero or negative depth leaves the URL unchanged.
            if (configuration.CloneDepth != null)
            {
                if (configuration.CloneDepth.Value > 0)
                {
                    cloneUrl += ";" + configuration.CloneDepth.Value;
                }
            }

            cloneSettings.CloneUrl = cloneUrl;
            
            return cloneSettings;
        }

        /// <summary>
        /// Nothing is reported to Stash; the task completes at once.
        /// </summary>
        public Task SetCommitStatus(Build build, string buildUrl, string state, string description, CommitStatusTemplateData commitStatusTemplateData, string pullRequestHeadRepository)
        {
            return Task.FromResult(0);
        }
    }
}
