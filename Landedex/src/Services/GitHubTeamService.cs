/*
 * Links GitHub organization teams to roles within an account, and turns a user's team memberships
 * into AccountUser records for those accounts. Team links are read from the repository and checked
 * against the teams reported by IGitHubService. Account members are created, re-roled or deleted
 * as team selections and a user's team ids change. The public mutating methods each end with one
 * unit-of-work commit. DeleteAccountTeam can skip that commit so UpdateAccountTeams can batch its
 * deletions.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;

namespace Landedex.Services
{
    public class GitHubTeamService : IGitHubTeamService
    {
        IGitHubService gitHubService;
        IRoleService roleService;
        IGitHubTeamRepository gitHubTeamRepository;
        IAccountUserRepository accountUserRepository;
        IUnitOfWork unitOfwork;

        public GitHubTeamService(IGitHubService gitHubService, IRoleService roleService, 
            IGitHubTeamRepository gitHubTeamRepository, IAccountUserRepository accountUserRepository,
            IUnitOfWork unitOfwork)
        {
            this.gitHubService = gitHubService;
            this.roleService = roleService;
            this.gitHubTeamRepository = gitHubTeamRepository;
            this.accountUserRepository = accountUserRepository;
            this.unitOfwork = unitOfwork;
        }

        /// <summary>
        /// Stored teams are by definition selected, so IsSelected is always true. Role must be
        /// loaded, because its Name is read directly.
        /// </summary>
        public GitHubTeamModel ToModel(GitHubTeam team)
        {
            return new GitHubTeamModel
            {
                GitHubTeamId = team.GitHubTeamId,
                TeamId = team.TeamId,
                TeamName = team.TeamName,
                RoleId = team.RoleId,
                RoleName = team.Role.Name,
                IsSelected = true
            };
        }

        public GitHubTeam GetTeam(int gitHubTeamId)
        {
            return this.gitHubTeamRepository.Get(team => team.GitHubTeamId == gitHubTeamId);
        }

        public IList<GitHubTeam> GetAccountTeams(Account account)
        {
            return this.gitHubTeamRepository.GetMany(team => team.AccountId == account.AccountId).ToList();
        }

        public async Task<IList<GitHubTeamModel>> GetAllTeams(Account account)
        {
            var accountTeams = await gitHubService.GetOrganizationsTeams(account);

            // Names are shown as "org/team". Stored links whose team GitHub no longer reports are
            // left out of the result.
            var allTeams = accountTeams.Select(team => new GitHubTeamModel
            {
                TeamId = team.Id,
                TeamName = $"{team.Organization.Name}/{team.Name}"
            }).ToList();

            foreach (GitHubTeam accountTeam in account.GitHubTeams.ToList())
            {
                GitHubTeamModel vcsTeam = allTeams.SingleOrDefault(t => t.TeamId == accountTeam.TeamId);
                if (vcsTeam != null)
                {
                    vcsTeam.RoleId = accountTeam.RoleId;
                    vcsTeam.RoleName = accountTeam.Role.Name;
                    vcsTeam.GitHubTeamId = accountTeam.GitHubTeamId;
                    vcsTeam.IsSelected = true;
                }
            }

            return allTeams;
        }

        public async Task UpdateAccountTeams(Account account, IList<GitHubTeamModel> teams)
        {
            var gitHubTeams = account.GitHubTeams.ToList();

            var accountTeams = await gitHubService.GetOrganizationsTeams(account);

            // Only entries that are selected and have a role count. Each must be visible through
            // the account's GitHub access and use a role of this account. If either check fails,
            // an exception is thrown before Save is reached.
            foreach (GitHubTeamModel team in teams.Where(t => t.IsSelected && t.RoleId != null))
            {
                if (!accountTeams.Any(t => t.Id == team.TeamId))
                {
                    throw new ResourceNotFoundException("GitHub team not found or access denied.");
                }

                Role role = roleService.GetRole(team.RoleId.Value);

                if (role == null || role.AccountId != account.AccountId)
                {
                    throw new ResourceNotFoundException("Role not found or access denied.");
                }

                // An existing link for the team only gets its role updated. Otherwise a new link
                // is added.
                GitHubTeam gitHubTeam = gitHubTeams.SingleOrDefault(ght => ght.TeamId == team.TeamId);
                if (gitHubTeam != null)
                {
                    gitHubTeam.RoleId = team.RoleId.Value;
                    gitHubTeam.Updated = System.DateTimeOffset.UtcNow;
                }
                else
                {
                    gitHubTeam = new GitHubTeam
                    {
                        Account = account,
                        RoleId = team.RoleId.Value,
                        TeamId = team.TeamId,
                        TeamName = team.TeamName,
                        Created = System.DateTimeOffset.UtcNow
                    };
                    this.gitHubTeamRepository.Add(gitHubTeam);
                }
            }

            // This loop runs over the snapshot taken before the additions, so a newly added link
            // is never deleted here. Deletions pass save=false so that one Save at the end commits
            // everything.
            foreach (GitHubTeam accountTeam in gitHubTeams)
            {
                if (!teams.Any(t => t.TeamId == accountTeam.TeamId
                    && t.IsSelected
                    && t.RoleId != null))
                {
                    this.DeleteAccountTeam(accountTeam, false);
                }
            }

            this.Save();
        }

        public void DeleteAccountTeam(GitHubTeam team, bool save = true)
        {
            // Members are copied to a list first, because deleting them can change the collection
            // being enumerated. The team's memberships are removed before the team itself.
            foreach (AccountUser accountUser in team.Members.ToList())
            {
                this.accountUserRepository.Delete(accountUser);
            }
            this.gitHubTeamRepository.Delete(team);

            if (save)
            {
                this.Save();
            }
        }

        public IList<AccountUser> UpdateGitHubMemberships(User user, int[] teamIds)
        {
            var memberships = user.Accounts.ToList();

            // Only memberships created through a GitHub team are pruned. Owner and directly added
            // memberships are never touched here.
            foreach (AccountUser membership in memberships.ToList().Where(m => m.GitHubTeamId != null))
            {
                if (!teamIds.Contains(membership.GitHubTeam.TeamId))
                {
                    this.accountUserRepository.Delete(membership);
                    memberships.Remove(membership);
                }
            }
            foreach (int teamId in teamIds)
            {
                foreach (GitHubTeam accountTeam in this.gitHubTeamRepository.GetMany(t => t.TeamId == teamId).ToList())
                {
                    // Each team id can be linked in several accounts. A membership is re-roled
                    // only when it came from this exact team link.
                    AccountUser membership = memberships.SingleOrDefault(m => m.AccountId == accountTeam.AccountId && m.GitHubTeamId == accountTeam.GitHubTeamId);

                    if (membership != null)
                    {
                        membership.RoleId = accountTeam.RoleId;
                    }
                    else if (!memberships.Any(m => m.AccountId == accountTeam.AccountId))
                    {
                        membership = new AccountUser
                        {
                            Account = accountTeam.Account,
                            User = user,
                            Role = accountTeam.Role,
                            IsOwner = false,
                            IsCollaborator = true,
                            GitHubTeam = accountTeam
                        };

                        this.accountUserRepository.Add(membership);
                        memberships.Add(membership);
                    }
                }
            }

            this.Save();

            // The returned list reflects the user's memberships after pruning and additions,
            // including those already there.
            return memberships;
        }

        public void RemoveUserFromGitHubTeam(int teamId, string username)
        {
            // Memberships are found through the team's members. Only memberships created from this
            // team with this username are removed.
            foreach (AccountUser accountUser in this.gitHubTeamRepository.GetMany(team => team.TeamId == teamId)
                .SelectMany(team => team.Members.Where(m => m.User.GitHubUsername == username)).ToList())
            {
                this.accountUserRepository.Delete(accountUser);
            }

            // The commit runs even when no membership matched.
            this.Save();
        }

        /// <summary>
        /// Commits every pending repository change made through the shared unit of work.
        /// </summary>
        private void Save()
        {
            this.unitOfwork.Commit();
        }
    }
}
