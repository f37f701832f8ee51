/*
 * Declares the GitLab calls the services use: the user, repositories and their clone settings,
 * branches, commits and pull requests, webhooks, deploy keys, file contents and commit statuses.
 * Results use the shared Vcs* models. Webhook ids are strings and key ids are integers.
 */
using Landedex.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Landedex.Services;

public interface IGitLabApi
{
    Task<VcsUser> GetUser();

    Task<IList<VcsRepository>> GetRepositories();
    Task<VcsRepository> GetRepository(string repoName);
    Task<GitLabCloneSettings> GetRepositoryCloneSettings(string repoName);

    Task<IList<VcsBranch>> GetBranches(string repoName);
    Task<VcsCommit> GetLastCommit(string repoName, string branchName);
    Task<VcsCommit> GetCommit(string repoName, string commitId, bool prHead = false);
    /// <summary>
    /// Takes a head repository name in addition to the target repository name, which GetPullRequest
    /// does not need.
    /// </summary>
    Task<VcsCommit> GetPullRequestCommit(string repositoryName, string headRepositoryName, string headCommitId, string pullRequestId);
    Task<VcsCommit> GetPullRequest(string repositoryName, string pullRequestId);
    Task<bool> BranchPullRequestsExist(string repositoryName, string headBranch);

    Task<IList<VcsWebHook>> GetWebHooks(string repoName);
    Task AddWebHook(string repoName, string url);
    Task DeleteWebHook(string repoName, string id);

    Task<IList<VcsRepoKey>> GetRepositoryKeys(string repoName);
    Task AddRepositoryKey(string repoName, string title, string key);
    Task DeleteRepositoryKey(string repoName, int id);

    Task<string> GetFileContents(string repoName, string path, string rev);
    /// <summary>
    /// contextName defaults to null, so callers may leave it out.
    /// </summary>
    Task CreateCommitStatus(string repoName, string commitId, string state, string targetUrl, string description, bool pullRequest, string contextName = null);
}
