/*
 * Declares VSO operations for one account, mostly keyed by repository name: user, projects,
 * repositories, branches, commits, webhooks and file contents. Commits can also be fetched by
 * commit URL or push URL. Instances come from IVsoService.GetApi.
 */
using Landedex.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public interface IVsoApi
    {
        Task<VcsUser> GetUser();
        Task CheckProjects(string accountName);
        /// <summary>
        /// Takes a collection of account names, unlike IStashApi.GetRepositories, which takes none.
        /// </summary>
        Task<IList<VcsRepository>> GetRepositories(IEnumerable<string> accounts);
        Task<IList<VcsRepository>> GetChildRepositories(string parentRepositoryName);
        Task<VcsRepository> GetRepository(string repoName);
        Task<IList<VcsBranch>> GetBranches(string repoName);
        Task<VcsCommit> GetCommit(string repoName, string commitId);
        Task<VcsCommit> GetLastCommit(string repoName, string branchName);
        Task<VcsCommit> GetCommitByUrl(string commitUrl);
        Task<VcsCommit> GetPushCommit(string pushUrl);
        Task<IList<VcsWebHook>> GetWebhooks(string repoName);
        /// <summary>
        /// Git and Tfvc webhooks have separate add and delete calls, both keyed by URL.
        /// </summary>
        Task AddGitWebHook(string repoName, string url);
        Task AddTfvcWebHook(string repoName, string url);
        /// <summary>
        /// The Landedex hook is tied to webhookId and the project name, not to a URL.
        /// </summary>
        Task AddLandedexWebHook(string repoName, string webhookId, string projectName);
        Task DeleteGitWebHook(string repoName, string url);
        Task DeleteTfvcWebHook(string repoName, string url);
        /// <summary>
        /// Deleted by webhookId only, matching how AddLandedexWebHook ties the hook to that ID
        /// rather than to a URL.
        /// </summary>
        Task DeleteLandedexWebHook(string repoName, string webhookId);
        Task<string> GetFileContents(string repoName, string path, string rev);
    }
}
