/*
 * Implements the source control provider for Mercurial repositories that are addressed directly by
 * location, with no hosting API. Account, repository listing, commit and pull request calls throw
 * NotImplementedException, and project removal and commit status do nothing. AddProject sets
 * Mercurial defaults and a deploy key. GetCloneSettings maps the project's stored authentication
 * to clone settings, and GetFileContents reads from a local directory. The encryption service is
 * the only dependency, used to generate keys and decrypt passwords.
 */
using System.Diagnostics.CodeAnalysis;

namespace Landedex.Services
{
    public class MercurialService : ISourceControlProvider
    {
        private IEncryptionService encryptionService;

        public MercurialService(IEncryptionService encryptionService)
        {
            this.encryptionService = encryptionService;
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
        /// Sets branch "default" and SCM "mercurial" without contacting any server, and generates a
        /// fresh SSH key pair as the deploy key.
        /// </summary>
        public Task AddProject(Project project)
        {
            project.RepositoryBranch = "default";
            project.RepositoryScm = "mercurial";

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
        /// Unlike the git provider, this reads no build job configuration, so no clone depth is
        /// ever appended. The repository name becomes the clone URL as is.
        /// </summary>
        public Task<RepositoryCloneSettings> GetCloneSettings(BuildJob job)
        {
            var cloneSettings = new RepositoryCloneSettings();

            var build = job.Build;
            var project = build.Project;

            // Only "ssh" and "credentials" are recognized. Any other value, null included, gives
            // settings with neither SSH required nor credentials.
            if (project.RepositoryAuthentication == "ssh")
            {
                cloneSettings.RequireSsh = true;
            }
            else if (project.RepositoryAuthentication == "credentials")
            {
                cloneSettings.Username = project.RepositoryUsername;
                // The project password is stored encrypted and is decrypted at clone time.
                cloneSettings.Password = encryptionService.Decrypt(project.RepositoryPassword);
            }

            cloneSettings.CloneUrl = project.RepositoryName;

            return Task.FromResult(cloneSettings);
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
        /// This applies only when the repository name is an absolute path to an existing directory;
        /// otherwise NotImplementedException is thrown.
        /// </summary>
        public Task<string> GetFileContents(Project project, string fileName, string rev, string pullRequestHeadRepository)
        {
            if (Path.IsPathRooted(project.RepositoryName))
            {
                if (Directory.Exists(project.RepositoryName))
                {
                    // Normalizing both paths resolves any ".." in fileName before the check. For
                    // base "/srv/hg" and fileName "sub/../../x", filePath is "/srv/x" and
                    // relativePath is "../x", so the file is reported as not found even if it
                    // exists.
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
                    
                    // Escaping the directory and a missing file produce the same
                    // ResourceNotFoundException.
                    throw new ResourceNotFoundException(fileName + " not found.");
                }
            }

            throw new NotImplementedException();
        }

        public Task SetCommitStatus(Build build, string buildUrl, string state, string description, CommitStatusTemplateData commitStatusTemplateData, string pullRequestHeadRepository)
        {
            return Task.FromResult(0);
        }
    }
}
