/*
 * Declares the Kiln calls: a connectivity check, repositories, branches, a branch's last commit
 * and a file's contents at a revision.
 */
using Landedex.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Landedex.Services;

public interface IKilnApi
{
    Task CheckConnectivity();
    Task<IList<VcsRepository>> GetRepositories();
    Task<VcsRepository> GetRepository(string repositoryName);
    Task<IList<VcsBranch>> GetBranches(string repoName);
    Task<VcsCommit> GetLastCommit(string repoName, string branchName);
    Task<string> GetFileContents(string repoName, string path, string rev);
}
