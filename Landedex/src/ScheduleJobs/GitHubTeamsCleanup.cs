/*
 * Compares, for each account that has mapped GitHub teams, the teams GitHub returns now with the
 * teams mapped into the account. Mapped teams GitHub no longer returns are deleted, and the
 * changes are committed once per account. Errors for one account are traced, and the job moves on
 * to the next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Repositories;
using Landedex.Services;

namespace Landedex.ScheduleJobs
{
    /// <summary>
    /// Scheduled job that removes the GitHub teams mapped into accounts that GitHub no longer
    /// returns for the account, with the memberships they gave. An account whose teams cannot be
    /// read is left as it is.
    /// </summary>
    public class GitHubTeamsCleanup : IScheduleJob
    {
        private IAccountRepository accountRepository;
        private IGitHubTeamService gitHubTeamService;
        private IUnitOfWork unitOfWork;

        public GitHubTeamsCleanup(IAccountRepository accountRepository, IGitHubTeamService gitHubTeamService, IUnitOfWork unitOfWork)
        {
            this.accountRepository = accountRepository;
            this.gitHubTeamService = gitHubTeamService;
            this.unitOfWork = unitOfWork;
        }

        public async Task Run(int scheduleId, int runId, IDictionary<string, object> parameters, CancellationToken cancellationToken)
        {
            Trace.TraceInformation("GitHubTeamsCleanup - started");

            // Only ids are collected here; each account is loaded again by id inside the loop.
            var accountIds = accountRepository.GetMany(a => a.GitHubTeams.Any()).Select(a => a.AccountId).ToList();
            int removed = 0;
            foreach (var accountId in accountIds)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                var account = accountRepository.GetById(accountId);
                try
                {
                    // When reading the teams from GitHub fails, the exception skips both the
                    // deletions and the commit for this account.
                    var gitHubTeamIds = (await gitHubTeamService.GetAllTeams(account)).Select(t => t.TeamId).ToList();
                    foreach (var team in gitHubTeamService.GetAccountTeams(account).Where(t => !gitHubTeamIds.Contains(t.TeamId)))
                    {
                        Trace.TraceInformation("GitHubTeamsCleanup - {0}: removing team {1}", account.Name, team.TeamName);
                        gitHubTeamService.DeleteAccountTeam(team, false);
                        removed++;
                    }
                    // A single commit per account saves all of that account's deletions together.
                    unitOfWork.Commit();
                }
                catch (Exception ex)
                {
                    // Only the exception message is traced, not the stack trace.
                    Trace.TraceWarning("GitHubTeamsCleanup - error reading teams of {0}: {1}", account.Name, ex.Message);
                }
            }

            Trace.TraceInformation("GitHubTeamsCleanup - finished: {0} teams removed", removed);
        }
    }
}
