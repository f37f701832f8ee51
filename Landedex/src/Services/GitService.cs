/*
 * Implements the source control provider for git repositories that have no hosting service API
 * behind them. Account, repository listing, commit and pull request operations throw
 * NotImplementedException, and removal and commit status do nothing. AddProject fills in defaults
 * and a deploy key. GetCloneSettings turns the project's stored authentication and the build job's
 * configuration into clone settings. GetFileContents reads files straight from a local directory.
 * The encryption service generates deploy keys and decrypts a stored password, and the build job
 * service supplies the clone depth.
 */
using System.Diagnostics.CodeAnalysis;

namespace Landedex.Services
{
    public class GitService : ISourceControlProvider
    {
        private IEncryptionService encryptionService;
        private IBuildJobService buildJobService;

        public GitService(IEncryptionService encryptionService, IBuildJobService buildJobService)
        {
            this.encryptionService = encryptionService;
            this.buildJobService = buildJobService;
        }

        [ExcludeFromCodeCoverage(Justification = "Not implemented")]
        public Task<VcsAuthorization> GetAuthorizationDetails(Account account)
        {
            throw new NotImplementedException();
        }

        [ExcludeFromCodeCoverage(Justification = "Not implemented")]
        public Task RevokeAuthorization(Account account)
        {
            throw new NotImplementedException();
        }

        [ExcludeFromCodeCoverage(Justification = "Not implemented")]
        public Task<VcsRepository> GetRepository(Account account, string repositoryName)
        {
            throw new NotImplementedException();
        }

        [ExcludeFromCodeCoverage(Justification = "Not implemented")]
        public Task<IList<VcsRepository>> GetRepositories(Account account)
        {
            throw new NotImplementedException();
        }

        [ExcludeFromCodeCoverage(Justification = "Not implemented")]
        public Task<IList<VcsRepository>> GetChildRepositories(Account account, string parentRepositoryName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Sets fixed defaults without contacting any server: branch "master" and SCM "git". A
        /// fresh SSH key pair becomes the deploy key, and the returned task is already complete.
        /// </summary>
        public Task AddProject(Project project)
        {
            project.RepositoryBranch = "master";
            project.RepositoryScm = "git";

            var sshKey = encryptionService.GenerateSshKey();
            project.RepositoryDeployKey = new ProjectDeployKey
            {
                PrivateKey = sshKey.PrivateKey,
                PublicKey = sshKey.PublicKey
            };

            return Task.FromResult(0);
        }

        public Task RemoveProject(Project project)
        {
            return Task.FromResult(0);
        }

        /// <summary>
        /// The only awaited step is reading the build job configuration; everything else comes from
        /// the project.
        /// </summary>
        public async Task<RepositoryCloneSettings> GetCloneSettings(BuildJob job)
        {
            var cloneSettings = new RepositoryCloneSettings();

            var build = job.Build;
            var project = build.Project;

            var configuration = await buildJobService.GetBuildJobConfiguration(job, true);

            // The authentication mode is a string match. "ssh" only sets RequireSsh, and
            // "credentials" copies the username and decrypts the stored password. Any other value,
            // including null, leaves the clone settings without credentials.
            if (project.RepositoryAuthentication == "ssh")
            {
                cloneSettings.RequireSsh = true;
            }
            else if (project.RepositoryAuthentication == "credentials")
            {
                cloneSettings.Username = project.RepositoryUsername;
                cloneSettings.Password = encryptionService.Decrypt(project.RepositoryPassword);
            }

            // The repository name is used unchanged as the clone location.
            var cloneUrl = project.RepositoryName;

            // A positive clone depth is appended after a semicolon, so depth 50 turns "/srv/repo"
            // into "/srv/repo;50". A null, zero or negative depth leaves the URL untouched.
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

        [ExcludeFromCodeCoverage(Justification = "Not implemented")]
        public Task<VcsCommit> GetCommit(Project project, string commitId)
        {
            throw new NotImplementedException();
        }

        [ExcludeFromCodeCoverage(Justification = "Not implemented")]
        public Task<VcsCommit> GetLastCommit(Project project, string branchName)
        {
            throw new NotImplementedException();
        }

        [ExcludeFromCodeCoverage(Justification = "Not implemented")]
        public Task<VcsCommit> GetPullRequestCommit(Project project, string pullRequestId)
        {
            throw new NotImplementedException();
        }

        [ExcludeFromCodeCoverage(Justification = "Not implemented")]
        public Task<bool> BranchPullRequestsExist(Project project, string headBranch)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// This works only when the repository name is an absolute path to an existing directory;
        /// any other project falls through to NotImplementedException.
        /// </summary>
        public Task<string> GetFileContents(Project project, string fileName, string rev, string pullRequestHeadRepository)
        {
            if (Path.IsPathRooted(project.RepositoryName))
            {
                if (Directory.Exists(project.RepositoryName))
                {
                    // Both paths are normalized before the comparison, so any ".." in fileName is
                    // resolved first. For base "/srv/repo" and fileName "../etc/x", filePath
                    // becomes "/srv/etc/x" and relativePath becomes "../etc/x", which fails the
                    // check. A rooted relativePath, as for a different Windows drive, also fails.
                    var basePath = Path.GetFullPath(project.RepositoryName);
                    var filePath = Path.GetFullPath(Path.Combine(basePath, fileName));
                    var relativePath = Path.GetRelativePath(basePath, filePath);
                    var isInsideRepository = !Path.IsPathRooted(relativePath)
                        && relativePath != ".."
                        && !relativePath.StartsWith(".." + Path.DirectorySeparatorChar);

                    if (isInsideRepository && File.Exists(filePath))
                    {
                        return File.ReadAllTextAsync(filePath);
                    }

                    // A path outside the directory and a missing file both report not found, with
                    // the caller's fileName in the message.
                    throw new ResourceNotFoundException(fileName + " not found.");
                }
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// Nothing is reported; the call completes at once.
        /// </summary>
        public Task SetCommitStatus(Build build, string buildUrl, string state, string description, CommitStatusTemplateData commitStatusTemplateData, string pullRequestHeadRepository)
        {
            return Task.FromResult(0);
        }
    }
}
