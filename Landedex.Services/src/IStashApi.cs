/*
 * Declares Stash repository operations for one account, keyed by repository name: user info,
 * repositories, branches, commits, webhooks, repository keys and file contents. Instances come
 * from IStashService.GetApi.
 */
using Landedex.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public interface IStashApi
    {
        Task<VcsUser> GetUser();
        Task<IList<VcsRepository>> GetRepositories();
        Task<VcsRepository> GetRepository(string repoName);
        Task<IList<VcsBranch>> GetBranches(string repoName);
        Task<VcsCommit> GetCommit(string repoName, string commitId);
        Task<VcsCommit> GetLastCommit(string repoName, string branchName);
        Task<IList<string>> GetWebhooks(string repoName);
        /// <summary>
        /// Webhooks are added and deleted by URL.
        /// </summary>
        Task AddWebHook(string repoName, string webhookUrl);
        Task DeleteWebHook(string repoName, string webhookUrl);
        Task<IList<VcsRepoKey>> GetRepositoryKeys(string repoName);
        Task AddRepositoryKey(string repoName, string title, string key);
        /// <summary>
        /// Keys are added by title and key text but deleted by integer ID, so the ID has to come
        /// from GetRepositoryKeys.
        /// </summary>
        Task DeleteRepositoryKey(string repoName, int id);
        Task<string> GetFileContents(string repoName, string path, string rev);
    }
}
