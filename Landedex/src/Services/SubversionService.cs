/*
 * Connects the build system's source-control provider contract to Subversion by running the svn
 * command line and reading local working copies. AddProject tags a project as Subversion and gives
 * it a new deploy key, and GetCloneSettings turns the project's authentication mode into clone
 * settings. GetCommit and GetLastCommit both go through GetLog, which builds an svn log command,
 * passes credentials by standard input or a temporary key file, and maps the XML log entries onto
 * VcsCommit objects. The encryption service is the only shared dependency: it generates keys and
 * decrypts the stored password and private key just before each use. Commit statuses and project
 * removal do nothing, and the account, repository and pull-request queries throw
 * NotImplementedException.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Linq;
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Services
{    
    /// <summary>
    /// Holds no per-project state, since everything a call needs comes from its Project or BuildJob
    /// argument plus the injected encryption service, so one instance can serve any number of
    /// projects.
    /// </summary>
    public class SubversionService : ISourceControlProvider
    {
        private IEncryptionService encryptionService;

        public SubversionService(IEncryptionService encryptionService)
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
        /// Branch is cleared and a fresh key pair is generated on every call, so re-adding a
        /// project replaces its earlier deploy key.
        /// </summary>
        public Task AddProject(Project project)
        {
            project.RepositoryBranch = null;
            project.RepositoryScm = "subversion";
            // GetLog passes PrivateKey through Decrypt, so the key stored here must be in the form
            // that Decrypt accepts.
            var sshKey = encryptionService.GenerateSshKey();
            project.RepositoryDeployKey = new ProjectDeployKey { PrivateKey = sshKey.PrivateKey, PublicKey = sshKey.PublicKey };
            // Nothing is awaited, so an already completed Task<int> is returned and serves as a
            // plain Task.
            return Task.FromResult(0);
        }

        /// <summary>
        /// Completes at once without touching the project or the repository.
        /// </summary>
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
                // Only flags SSH here; the deploy key itself is not copied onto the clone
                // settings.
                cloneSettings.RequireSsh = true;
            }
            else if (project.RepositoryAuthentication == "credentials")
            {
                cloneSettings.Username = project.RepositoryUsername;
                // The password is stored encrypted on the project and only decrypted here for the
                // clone.
                cloneSettings.Password = encryptionService.Decrypt(project.RepositoryPassword);
            }

            // RepositoryName holds the repository URL or local path itself and is used unchanged
            // as the clone target.
            cloneSettings.CloneUrl = project.RepositoryName;
            return Task.FromResult(cloneSettings);
        }

        public async Task<VcsCommit> GetCommit(Project project, string commitId)
        {
            // A revision the server does not know gives E160006, which GetLog turns into an empty
            // list, so this returns null instead of throwing.
            return (await GetLog(project, "-r", commitId)).FirstOrDefault();
        }

        /// <summary>
        /// The repository URL names the branch in Subversion, so the last commit is the newest
        /// revision that changed it; branchName is only copied onto the result.
        /// </summary>
        public async Task<VcsCommit> GetLastCommit(Project project, string branchName)
        {
            // HEAD:1 lists revisions from newest to oldest and -l 1 stops after the first, so a
            // URL last changed in r42 of a repository now at r50 yields just r42.
            var commit = (await GetLog(project, "-r", "HEAD:1", "-l", "1")).FirstOrDefault();
            if (commit != null)
            {
                commit.Branch = branchName;
            }
            return commit;
        }

        [ExcludeFromCodeCoverage(Justification = "Not implemented")]
        public Task<VcsCommit> GetPullRequestCommit(Project project, string pullRequestId)
        {
            throw new NotImplementedException("Subversion has no pull requests.");
        }

        [ExcludeFromCodeCoverage(Justification = "Not implemented")]
        public Task<bool> BranchPullRequestsExist(Project project, string headBranch)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Runs "svn log --xml -v" on the repository URL or working copy, signing in with the
        /// project's credentials (the password through standard input) or its deploy key.
        /// </summary>
        private async Task<IList<VcsCommit>> GetLog(Project project, params string[] revisions)
        {
            var startInfo = new ProcessStartInfo("svn") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // --non-interactive stops svn from waiting on a prompt nobody can answer,
            // --no-auth-cache keeps the given credentials out of svn's on-disk cache, and -v adds
            // the changed paths that CommitFiles is built from.
            foreach (var argument in new[] { "log", "--xml", "-v", "--non-interactive", "--no-auth-cache" }.Concat(revisions))
            {
                startInfo.ArgumentList.Add(argument);
            }

            string keyFile = null;
            if (project.RepositoryAuthentication == "credentials")
            {
                startInfo.ArgumentList.Add("--username");
                startInfo.ArgumentList.Add(project.RepositoryUsername);
                // The password then travels on standard input rather than in the argument list,
                // which other processes on the machine can often read.
                startInfo.ArgumentList.Add("--password-from-stdin");
            }
            else if (project.RepositoryAuthentication == "ssh" && project.RepositoryDeployKey != null)
            {
                keyFile = Path.GetTempFileName();
                if (!System.OperatingSystem.IsWindows())
                {
                    // Permissions are narrowed before the key is written so it is never readable
                    // by other users, and ssh refuses private key files that other users can open.
                    File.SetUnixFileMode(keyFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                }
                File.WriteAllText(keyFile, encryptionService.Decrypt(project.RepositoryDeployKey.PrivateKey));
                // BatchMode makes ssh fail instead of prompting, and accept-new records an unknown
                // host key on first contact but still rejects one that has changed.
                startInfo.Environment["SVN_SSH"] = $"ssh -i \"{keyFile}\" -o BatchMode=yes -o StrictHostKeyChecking=accept-new";
            }
            startInfo.ArgumentList.Add(project.RepositoryName);

            try
            {
                using (var process = Process.Start(startInfo))
                {
                    if (project.RepositoryAuthentication == "credentials")
                    {
                        await process.StandardInput.WriteLineAsync(encryptionService.Decrypt(project.RepositoryPassword));
                    }
                    // Standard input is closed whether or not a password was written, so svn sees
                    // end of input and never waits for more.
                    process.StandardInput.Close();

                    // Standard output is read without awaiting while standard error is awaited, so
                    // both pipes drain together and a full buffer on either cannot stall svn
                    // before it exits.
                    var output = process.StandardOutput.ReadToEndAsync();
                    var error = await process.StandardError.ReadToEndAsync();
                    await process.WaitForExitAsync();
                    // E160006: no such revision, so there is no such commit.
                    if (process.ExitCode != 0 && error.Contains("E160006"))
                    {
                        return new List<VcsCommit>();
                    }
                    // Only entries with kind="file" become CommitFiles, so added or deleted
                    // directories are left out, and the single svn author fills both AuthorName
                    // and CommitterName.
                    if (process.ExitCode != 0)
                    {
                        // Any other non-zero exit, such as an authentication or network error,
                        // surfaces with svn's trimmed stderr text.
                        throw new Exception("svn log failed: " + error.Trim());
                    }

                    // <logentry revision="N"><author/><date/><paths><path kind="file">/trunk/a.txt</path></paths><msg/></logentry>
                    return XDocument.Parse(await output).Root.Elements("logentry").Select(entry => new VcsCommit
                    {
                        CommitId = (string)entry.Attribute("revision"),
                        AuthorName = (string)entry.Element("author"),
                        CommitterName = (string)entry.Element("author"),
                        Message = (string)entry.Element("msg"),
                        Timestamp = DateTimeOffset.Parse((string)entry.Element("date"), CultureInfo.InvariantCulture),
                        CommitFiles = entry.Elements("paths").Elements("path").Where(path => (string)path.Attribute("kind") == "file").Select(path => path.Value).ToList()
                    }).ToList();
                }
            }
            finally
            {
                // Runs on every path out of the try block, so the decrypted key file is removed
                // whether svn succeeded, failed or threw.
                if (keyFile != null)
                {
                    File.Delete(keyFile);
                }
            }
        }

        public Task<string> GetFileContents(Project project, string fileName, string rev, string pullRequestHeadRepository)
        {
            // Only a rooted path to an existing local directory can be read; anything else is not
            // supported.
            if (Path.IsPathRooted(project.RepositoryName) && Directory.Exists(project.RepositoryName))
            {
                // GetFullPath normalizes the base, so "/srv/repo/" keeps its separator while
                // "/srv/repo" gains one in the next step.
                var basePath = Path.GetFullPath(project.RepositoryName);
                // The trailing separator stops a sibling such as "/repo-old" from passing the
                // prefix test for "/repo".
                var baseWithSeparator = Path.EndsInDirectorySeparator(basePath)
                    ? basePath
                    : basePath + Path.DirectorySeparatorChar;
                // A rooted fileName or ".." segments can resolve outside the repository; the check
                // below rejects such paths as not found.
                var filePath = Path.GetFullPath(Path.Combine(basePath, fileName));
                // With base "/srv/repo", fileName "../secrets.txt" resolves to "/srv/secrets.txt",
                // which lacks the "/srv/repo/" prefix and is reported as not found; Ordinal also
                // makes the test case-sensitive.
                if (filePath.StartsWith(baseWithSeparator, StringComparison.Ordinal) && File.Exists(filePath))
                    return File.ReadAllTextAsync(filePath);
                throw new ResourceNotFoundException(fileName + " not found.");
            }

            // Remote repository URLs end up here, since file contents are not fetched through svn.
            throw new NotSupportedException();
        }

        public Task SetCommitStatus(Build build, string buildUrl, string state, string description, 
            CommitStatusTemplateData commitStatusTemplateData, string pullRequestHeadRepository)
        {
            // Nothing is posted to Subversion; the call completes at once.
            return Task.FromResult(0);
        }        
    }
}
