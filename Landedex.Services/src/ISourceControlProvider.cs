/*
 * Declares the contract each source control backend implements for the build system: account
 * authorization, repository lookup, project registration, commit and pull-request queries, file
 * reads, clone settings and commit status reporting. Account-level members take an Account,
 * project-level ones take a Project, and clone settings come from a BuildJob.
 */
using Landedex.Entities;
using Landedex.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public interface ISourceControlProvider
    {
        Task<VcsAuthorization> GetAuthorizationDetails(Account account);
        Task RevokeAuthorization(Account account);
        Task<VcsRepository> GetRepository(Account account, string repositoryName);
        Task<IList<VcsRepository>> GetRepositories(Account account);
        Task<IList<VcsRepository>> GetChildRepositories(Account account, string parentRepositoryName);
        Task AddProject(Project project);
        Task RemoveProject(Project project);
        Task<VcsCommit> GetCommit(Project project, string commitId);
        Task<VcsCommit> GetLastCommit(Project project, string branchName);
        Task<VcsCommit> GetPullRequestCommit(Project project, string pullRequestId);
        Task<bool> BranchPullRequestsExist(Project project, string headBranch);
        /// <summary>
        /// The pullRequestHeadRepository is passed here alongside the revision, as it is to
        /// SetCommitStatus.
        /// </summary>
        Task<string> GetFileContents(Project project, string fileName, string rev, string pullRequestHeadRepository);
        Task<RepositoryCloneSettings> GetCloneSettings(BuildJob job);
        Task SetCommitStatus(Build build, string buildUrl, string state, string description, CommitStatusTemplateData commitStatusTemplateData, string pullRequestHeadRepository);
    }
}
