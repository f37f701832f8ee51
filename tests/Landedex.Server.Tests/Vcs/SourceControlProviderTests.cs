/*
 * Builds real repositories in a fresh temporary folder with the git, hg, svnadmin and svn
 * command-line tools. It then points a Project's RepositoryName at that folder and checks what
 * each provider reads back. The git and Mercurial providers are checked for reading a committed
 * file. The Subversion provider is checked for parsing the last commit and for reading the file at
 * that revision.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Services;
using Xunit;

namespace Landedex.Server.Tests.Vcs
{
    /// <summary>
    /// The plain git, Mercurial and Subversion providers against repositories made here with
    /// Debian's git, hg and svn.
    /// </summary>
    public class SourceControlProviderTests : IDisposable
    {
        /// <summary>
        /// Unique per instance, and xUnit builds a new instance for each test, so the constructor
        /// makes one folder per test and Dispose deletes it with everything inside.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "landedex-vcs-" + Guid.NewGuid().ToString("N"));

        public SourceControlProviderTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Arguments go through ArgumentList one by one so paths with spaces stay whole. Standard
        /// error is read to the end before WaitForExit so a full pipe cannot stall the child. A
        /// nonzero exit fails the test with the command line and that error text.
        /// </summary>
        static void Run(string directory, string fileName, params string[] arguments)
        {
            var startInfo = new ProcessStartInfo(fileName) { WorkingDirectory = directory, RedirectStandardError = true };
            foreach (var argument in arguments)
                startInfo.ArgumentList.Add(argument);
            using var process = Process.Start(startInfo);
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, fileName + " " + string.Join(" ", arguments) + ": " + error);
        }

        // These providers read the local repository's files; they fetch no commits, so a build
        // gets its "Pending..." placeholder commit from BuildService.CreateBuild.
        [Theory]
        [InlineData("git")]
        [InlineData("mercurial")]
        public async Task LocalRepositoryFileIsReadAndCommitsAreLeftToThePlaceholder(string scm)
        {
            var tool = scm == "git" ? "git" : "hg";
            Run(root, tool, "init", "-q");
            File.WriteAllText(Path.Combine(root, "landedex.yml"), "build_script: make\n");
            Run(root, tool, "add", "landedex.yml");
            // The identity is passed with -c for this one commit, so the test does not depend on
            // any configured git user.
            if (scm == "git")
                Run(root, "git", "-c", "user.name=Builder", "-c", "user.email=builder@localhost", "commit", "-q", "-m", "Add build script");
            else
                Run(root, "hg", "commit", "-u", "Builder", "-m", "Add build script");

            ISourceControlProvider provider = scm == "git" ? new GitService(null, null) : new MercurialService(null);
            var project = new Project { RepositoryName = root };

            Assert.Equal("build_script: make\n", await provider.GetFileContents(project, "landedex.yml", null, null));
            await Assert.ThrowsAsync<NotImplementedException>(() => provider.GetLastCommit(project, null));
        }

        [Fact]
        public async Task SubversionLastCommitComesFromSvnLogAndTheFileFromTheWorkingCopy()
        {
            var workingCopy = Path.Combine(root, "wc");
            Run(root, "svnadmin", "create", "repo");
            Run(root, "svn", "checkout", "-q", new Uri(Path.Combine(root, "repo")).AbsoluteUri, workingCopy);
            File.WriteAllText(Path.Combine(workingCopy, "landedex.yml"), "build_script: make\n");
            Run(workingCopy, "svn", "add", "-q", "landedex.yml");
            // Taken one second before the commit so the range check below still holds if svn
            // records a time slightly earlier than this clock reading.
            var committed = DateTimeOffset.UtcNow.AddSeconds(-1);
            Run(workingCopy, "svn", "commit", "-q", "--username", "builder", "-m", "Add build script");

            var provider = new SubversionService(null);
            var project = new Project { RepositoryName = workingCopy };

            var commit = await provider.GetLastCommit(project, null);
            // The first commit in a new repository is revision 1, and the changed paths are listed
            // from the repository root with a leading slash, as in "/landedex.yml".
            Assert.Equal("1", commit.CommitId);
            Assert.Equal("builder", commit.AuthorName);
            Assert.Equal("Add build script", commit.Message);
            Assert.Equal(new[] { "/landedex.yml" }, commit.CommitFiles);
            Assert.InRange(commit.Timestamp, committed, DateTimeOffset.UtcNow);
            Assert.Equal("build_script: make\n", await provider.GetFileContents(project, "landedex.yml", commit.CommitId, null));
            // Revision 7 was never made, so GetCommit returns null instead of throwing.
            Assert.Null(await provider.GetCommit(project, "7"));
        }
    }
}
