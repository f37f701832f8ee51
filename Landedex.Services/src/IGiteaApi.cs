/*
 * Declares the Gitea calls the services use: the user, repositories, branches, commits, pull
 * requests, webhooks, file contents and commit statuses. Results use the shared Vcs* models.
 * Unlike IGitLabApi, it has no deploy-key or clone-settings calls.
 */
using Landedex.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Landedex.Services;

public interface IGiteaApi
{
    Task<VcsUser> GetUser();

    Task<IList<VcsRepository>> GetRepositories();
    Task<VcsRepository> GetRepository(string repoName);

    Task<IList<VcsBranch>> GetBranches(string repoName);
    Task<VcsCommit> GetLastCommit(string repoName, string branchName);
    Task<VcsCommit> GetCommit(string repoName, string commitId);
    /// <summary>
    /// Takes only the head repository name, with no separate target repository name as the GitLab
    /// form has.
    /// </summary>
    Task<VcsCommit> GetPullRequestCommit(string headRepositoryName, string headCommitId, string pullRequestId);
    Task<VcsCommit> GetPullRequest(string repositoryName, string pullRequestId);
    Task<bool> BranchPullRequestsExist(string repositoryName, string headBranch);

    Task<IList<VcsWebHook>> GetWebHooks(string repoName);
    Task AddWebHook(string repoName, string url);
    Task DeleteWebHook(string repoName, string id);

    Task<string> GetFileContents(string repoName, string path, string rev);
    Task CreateCommitStatus(string repoName, string commitId, string state, string targetUrl, string description, bool pullRequest, string contextName = null);
}
