/*
 * Wraps Bitbucket repository operations. These cover the user, repositories, branches, commits,
 * pull requests, webhooks, repository keys, file contents and commit statuses. Every member is
 * asynchronous, and all but GetUser and GetRepositories address a repository by name.
 */
using Landedex.Entities;
using Landedex.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public interface IBitBucketApi
    {
        Task<VcsUser> GetUser();

        Task<IList<VcsRepository>> GetRepositories();
        Task<VcsRepository> GetRepository(string repoName);

        Task<IList<VcsBranch>> GetBranches(string repoName);

        /// <summary>
        /// prHead is optional and defaults to false.
        /// </summary>
        Task<VcsCommit> GetCommit(string repoName, string commitId, bool prHead = false);
        Task<VcsCommit> GetLastCommit(string repoName, string branchName);

        /// <summary>
        /// Returns a VcsCommit rather than a pull request type, so pull request data comes back in
        /// commit form.
        /// </summary>
        Task<VcsCommit> GetPullRequest(string repoName, string pullRequestId);
        Task<VcsCommit> GetPullRequestCommit(string repoName, string headRepoName, string headCommitId, string pullRequestId);
        Task<bool> BranchPullRequestsExist(string repoName, string headBranch);

        Task<IList<VcsWebHook>> GetWebHooks(string repoName);
        Task AddWebHook(string repoName, string url);
        Task DeleteWebHook(string repoName, string id);

        Task<IList<VcsRepoKey>> GetRepositoryKeys(string repoName);
        Task AddRepositoryKey(string repoName, string title, string key);
        /// <summary>
        /// Keys are deleted by an integer id, while webhooks are deleted by a string id.
        /// </summary>
        Task DeleteRepositoryKey(string repoName, int id);

        Task<string> GetFileContents(string repoName, string path, string rev);

        /// <summary>
        /// Takes a pullRequest flag alongside the commit id, and an optional key that defaults to
        /// null.
        /// </summary>
        Task CreateCommitStatus(string repoName,
                               string commitId,
                               string state,
                               string name,
                               string url,
                               string description,
                               bool pullRequest,
                               string key = null);
    }
}
