/*
 * Maps an account's stored GitHub teams to models and fetches all of the account's teams
 * asynchronously. It also updates or deletes the stored teams. A user's memberships are updated
 * from an array of team ids and return the affected account users.
 */
using Landedex.Entities;
using Landedex.Models;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Landedex.Services;

public interface IGitHubTeamService
{
    GitHubTeamModel ToModel(GitHubTeam team);
    GitHubTeam GetTeam(int gitHubTeamId);
    IList<GitHubTeam> GetAccountTeams(Account account);
    Task<IList<GitHubTeamModel>> GetAllTeams(Account account);
    Task UpdateAccountTeams(Account account, IList<GitHubTeamModel> teams);
    /// <summary>
    /// save defaults to true.
    /// </summary>
    void DeleteAccountTeam(GitHubTeam team, bool save = true);
    IList<AccountUser> UpdateGitHubMemberships(User user, int[] teamIds);
    void RemoveUserFromGitHubTeam(int teamId, string username);
}
