/*
 * Connects projects to Kiln through a per-account authorization stored as JSON on the account.
 * UpdateAuthorization encrypts the access token and saves it with the site name, GetAuthorization
 * reverses this, and GetApi builds a KilnApi client from the result. Repository, last-commit and
 * file lookups go through that client, while clone settings are built locally from the site name.
 * A missing authorization shows up as a null SiteName. GetApi and GetCloneSettings turn that into
 * exceptions, and GetAuthorizationDetails turns it into a default result. Every change to the
 * stored JSON is committed through the unit of work.
 */
using Landedex.Models;
using Landedex.Repositories;
using System.Diagnostics.CodeAnalysis;
using Landedex.Vcs.Kiln;
using Newtonsoft.Json;

namespace Landedex.Services
{
    public class KilnService : IKilnService, ISourceControlProvider
    {
        private IEncryptionService encryptionService;
        private IApplicationSettings settings;
        private IUnitOfWork unitOfWork;        

        public KilnService(IEncryptionService encryptionService, IApplicationSettings settings, IUnitOfWork unitOfWork)
        {
            this.encryptionService = encryptionService;
            this.settings = settings;
            this.unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Any failure here is swallowed and returns a default, empty VcsAuthorization instead of
        /// an exception. This covers a missing site name, a connectivity check that throws and a
        /// stored value that cannot be read.
        /// </summary>
        public async Task<VcsAuthorization> GetAuthorizationDetails(Account account)
        {
            try
            {
                var authorization = GetAuthorization(account);

                if (authorization.SiteName == null)
                {
                    throw new ForbiddenException("Kiln is not authorized");
                }
                
                // Stored credentials alone are not enough: the API must also answer before the
                // authorization is reported as enabled.
                await GetApi(account).CheckConnectivity();

                return new VcsAuthorization
                {
                    Enabled = true,
                    UserName = authorization.SiteName,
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
            // Clearing the JSON makes later GetAuthorization calls return an empty authorization,
            // so GetApi then throws ForbiddenException.
            account.KilnAuthorizationJson = null;
            unitOfWork.Commit();

            return Task.FromResult(0);
        }

        public KilnAuthorization GetAuthorization(Account account)
        {
            // Only AccessToken is stored encrypted; SiteName and Timestamp are plain JSON fields.
            // With no JSON, an empty object comes back rather than null.
            var json = account.KilnAuthorizationJson;
            if (json != null)
            {
                var authorization = JsonConvert.DeserializeObject<KilnAuthorization>(json);
                authorization.AccessToken = encryptionService.Decrypt(authorization.AccessToken);
                return authorization;
            }

            return new KilnAuthorization();
        }

        public void UpdateAuthorization(Account account, string siteName, string accessToken)
        {
            // The token is encrypted before serializing, which matches the decrypt in
            // GetAuthorization. The previous JSON is replaced entirely, and the timestamp records
            // this update in UTC.
            var authorization = new KilnAuthorization
            {
                SiteName = siteName,
                AccessToken = encryptionService.Encrypt(accessToken),
                Timestamp = DateTimeOffset.UtcNow
            };

            account.KilnAuthorizationJson = JsonConvert.SerializeObject(authorization);
            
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

        [ExcludeFromCodeCoverage(Justification = "Not implemented")]
        public Task<IList<VcsRepository>> GetChildRepositories(Account account, string parentRepositoryName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Kiln repositories are always marked private here. Branch and SCM type come from the
        /// repository the API returns, and a deploy key pair is generated. This throws if the
        /// account has no authorization or the repository lookup fails.
        /// </summary>
        public async Task AddProject(Project project)
        {
            var api = GetApi(project.Account);
            var repository = await api.GetRepository(project.RepositoryName);
            project.IsPrivateRepository = true;
            project.RepositoryBranch = repository.MasterBranch;
            project.RepositoryScm = repository.ScmType;

            var sshKey = encryptionService.GenerateSshKey();
            project.RepositoryDeployKey = new ProjectDeployKey
            {
                PrivateKey = sshKey.PrivateKey,
                PublicKey = sshKey.PublicKey
            };
        }

        public Task RemoveProject(Project project)
        {
            return Task.FromResult(0);
        }

        [ExcludeFromCodeCoverage(Justification = "Not implemented")]
        public Task<VcsCommit> GetCommit(Project project, string commitId)
        {
            throw new NotImplementedException("The method is not supported at the moment. Please contact LandeDex support.");
        }

        public Task<VcsCommit> GetLastCommit(Project project, string branchName)
        {
            return GetApi(project.Account).GetLastCommit(project.RepositoryName, branchName);
        }

        [ExcludeFromCodeCoverage(Justification = "Not implemented")]
        public Task<VcsCommit> GetPullRequestCommit(Project project, string pullRequestId)
        {
            throw new NotImplementedException("Pull requests are not supported by Kiln.");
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

        /// <summary>
        /// Everything is built locally without calling the API. An authorization is still required,
        /// and its absence throws InvalidOperationException rather than the ForbiddenException that
        /// GetApi uses.
        /// </summary>
        public Task<RepositoryCloneSettings> GetCloneSettings(BuildJob job)
        {
            var cloneSettings = new RepositoryCloneSettings();

            var build = job.Build;
            var project = build.Project;

            var authorization = GetAuthorization(project.Account);
            if (authorization.SiteName == null)
            {
                throw new InvalidOperationException("Kiln authorization required.");
            }

            // Only git repositories get a ".git" suffix; any other SCM type uses the bare path.
            // For repository "Group/Repo" with git, the URL is the site's kilnhg.com host followed
            // by "/Code/Group/Repo.git".
            if (project.RepositoryScm == "git")
            {
                cloneSettings.CloneUrl = string.Format("https://{0}.kilnhg.com/Code/{1}.git", authorization.SiteName, project.RepositoryName);
            }
            else
            {
                cloneSettings.CloneUrl = string.Format("https://{0}.kilnhg.com/Code/{1}", authorization.SiteName, project.RepositoryName);
            }

            // The decrypted access token is sent as the username, paired with a fixed password
            // string.
            cloneSettings.Username = authorization.AccessToken;
            cloneSettings.Password = "pwd";

            return Task.FromResult(cloneSettings);
        }

        public Task SetCommitStatus(Build build, string buildUrl, string state, string description, CommitStatusTemplateData commitStatusTemplateData, string pullRequestHeadRepository)
        {
            return Task.FromResult(0);
        }

        /// <summary>
        /// The stored authorization is decrypted and a new client is built on every call; nothing
        /// is cached between calls.
        /// </summary>
        public IKilnApi GetApi(Account account)
        {
            var authorization = GetAuthorization(account);
            if (authorization.SiteName == null)
            {
                throw new ForbiddenException("Kiln authorization required.");
            }

            return new KilnApi(authorization.SiteName, authorization.AccessToken);
        }
    }
}
