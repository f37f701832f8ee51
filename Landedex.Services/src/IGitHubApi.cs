/*
 * Declares the calls the services make against GitHub for a user or an app installation: user and
 * installation lookup, authorization checks, teams, repositories, branches, commits, pull
 * requests, webhooks, deploy keys, file contents, commit statuses and marketplace purchases.
 * Results come back as the shared Vcs* models. Repositories are addressed by one repoName string,
 * and installations and teams by integer ids.
 */
using Landedex.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Landedex.Services;

public interface IGitHubApi
{
    Task<VcsUser> GetUser();
    Task<IList<GitHubAppInstallationModel>> GetUserInstallations();
    Task<GitHubAppInstallationModel> GetInstallation(int installationId);
    /// <summary>
    /// Returns a token scoped to one installation, found by the same integer id that
    /// GetInstallation takes.
    /// </summary>
    Task<GitHubAppInstallationToken> GetInstallationToken(int installationId);
    /// <summary>
    /// Both authorization calls take the app's client id and secret as arguments, not an
    /// installation id.
    /// </summary>
    Task<VcsAuthorization> GetAuthorizationDetails(string clientId, string clientSecret);
    Task RevokeAuthorization(string clientId, string clientSecret);
    Task<IList<VcsTeam>> GetUserOrganizationsTeams();
    Task<IList<VcsTeam>> GetInstallationTeams(string orgName);
    Task<IList<VcsUser>> GetTeamMembers(int teamId);
    Task<IList<VcsRepository>> GetUserRepositories();
    Task<IList<VcsRepository>> GetInstallationRepositories();
    Task<VcsRepository> GetRepository(string repoName);
    Task<IList<VcsBranch>> GetBranches(string repoName);
    Task<VcsCommit> GetCommit(string repoName, string commitId);
    Task<VcsCommit> GetLastCommit(string repoName, string branchName);
    Task<VcsCommit> GetPullRequest(string repoName, string pullRequestId);
    /// <summary>
    /// Takes the head commit id as well as the pull request id, while GetPullRequest needs only the
    /// id and also returns a VcsCommit.
    /// </summary>
    Task<VcsCommit> GetPullRequestCommit(string repoName, string headCommitId, string pullRequestId);
    Task<bool> BranchPullRequestsExist(string repoName, string headBranch);
    Task<IList<VcsWebHook>> GetWebHooks(string repoName);
    Task AddWebHook(string repoName, string url);
    Task DeleteWebHook(string repoName, string id);
    Task<IList<VcsRepoKey>> GetRepositoryKeys(string repoName);
    Task AddRepositoryKey(string repoName, string title, string key);
    Task DeleteRepositoryKey(string repoName, int id);
    Task<string> GetFileContents(string repoName, string path, string rev);
    /// <summary>
    /// The state is a plain string, so callers must pass a value that GitHub's commit status API
    /// accepts: pending, success, error or failure.
    /// </summary>
    Task CreateCommitStatus(string repoName, string commitId, string state, string targetUrl, string description, bool pullRequest, string contextName);
    Task<IList<GitHubMarketplacePurchaseModel>> GetMarketplaceUserPurchases();
    /// <summary>
    /// A pull request's comments are its issue's comments (POST repos/{repoName}/issues/{pullRequestId}/comments).
    /// </summary>
    Task AddPullRequestComment(string repoName, string pullRequestId, string body);
}
