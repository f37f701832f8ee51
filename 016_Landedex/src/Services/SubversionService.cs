using System;
using System.IO;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Services
{    
    public class SubversionService : ISourceControlProvider
    {
        private IEncryptionService encryptionService;

        public SubversionService(IEncryptionService encryptionService)
        {
            this.encryptionService = encryptionService;
        }

        /// <summary>
        /// Branch is cleared and a fresh key pair is generated on every call, so re-adding a
        /// project replaces its earlier deploy key.
        /// </summary>
        public Task AddProject(Project project)
        {
            project.RepositoryBranch = null;
            project.RepositoryScm = "subversion";
            var sshKey = encryptionService.GenerateSshKey();
            project.RepositoryDeployKey = new ProjectDeployKey { PrivateKey = sshKey.PrivateKey, PublicKey = sshKey.PublicKey };
            return Task.FromResult(0);
        }

        public Task RemoveProject(Project project)
        {
            return Task.FromResult(0);
        }

        public Task<RepositoryCloneSettings> GetCloneSettings(BuildJob job)
        {
            var cloneSettings = new RepositoryCloneSettings();
            var project = job.Build.Project;
            // Any authentication value other than "ssh" or "credentials" leaves both SSH and
            // username/password unset.
            if (project.RepositoryAuthentication == "ssh")
            {
                cloneSettings.RequireSsh = true;
            }
            else if (project.RepositoryAuthentication == "credentials")
            {
                cloneSettings.Username = project.RepositoryUsername;
                // The password is stored encrypted on the project and only decrypted here for the
                // clone.
                cloneSettings.Password = encryptionService.Decrypt(project.RepositoryPassword);
            }

            cloneSettings.CloneUrl = project.RepositoryName;
            return Task.FromResult(cloneSettings);
        }

        public Task<string> GetFileContents(Project project, string fileName, string rev, string pullRequestHeadRepository)
        {
            // Only a rooted path to an existing local directory can be read; anything else is not
            // supported.
            if (Path.IsPathRooted(project.RepositoryName) && Directory.Exists(project.RepositoryName))
            {
                var basePath = Path.GetFullPath(project.RepositoryName);
                // The trailing separator stops a sibling such as "/repo-old" from passing the
                // prefix test for "/repo".
                var baseWithSeparator = Path.EndsInDirectorySeparator(basePath)
                    ? basePath
                    : basePath + Path.DirectorySeparatorChar;
                // A rooted fileName or ".." segments can resolve outside the repository; the check
                // below rejects such paths as not found.
                var filePath = Path.GetFullPath(Path.Combine(basePath, fileName));
                if (filePath.StartsWith(baseWithSeparator, StringComparison.Ordinal) && File.Exists(filePath))
                    return File.ReadAllTextAsync(filePath);
                throw new ResourceNotFoundException(fileName + " not found.");
            }

            throw new NotSupportedException();
        }

        public Task SetCommitStatus(Build build, string buildUrl, string state, string description, 
            CommitStatusTemplateData commitStatusTemplateData, string pullRequestHeadRepository)
        {
            return Task.FromResult(0);
        }        
    }
}
