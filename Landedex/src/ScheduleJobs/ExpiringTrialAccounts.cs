/*
 * Finds trial accounts whose plan ends on the UTC calendar day daysBefore days from today and
 * e-mails each owner through the "ExpiringTrialAccount" template. The sender comes from the job
 * parameters. Only the date part of the end is compared, so the hour of the run doesn't matter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;
using Landedex.Services;

namespace Landedex.ScheduleJobs
{
    /// <summary>
    /// Scheduled job for trial accounts: the owner of each trial that ends in daysBefore days
    /// (calendar day in UTC, default 3) gets an e-mail.
    /// </summary>
    public class ExpiringTrialAccounts : IScheduleJob
    {
        private IAccountRepository accountRepository;
        private IEmailService emailService;

        public ExpiringTrialAccounts(IAccountRepository accountRepository, IEmailService emailService)
        {
            this.accountRepository = accountRepository;
            this.emailService = emailService;
        }

        public async Task Run(int scheduleId, int runId, IDictionary<string, object> parameters, CancellationToken cancellationToken)
        {
            Trace.TraceInformation("ExpiringTrialAccounts - started");

            // fromEmail and fromName are required. The exception names fromEmail when it or the
            // whole dictionary is missing, and otherwise names fromName.
            if (parameters == null || !parameters.ContainsKey("fromEmail") || !parameters.ContainsKey("fromName"))
            {
                throw new ArgumentNullException(parameters != null && parameters.ContainsKey("fromEmail") ? "fromName" : "fromEmail");
            }
            var fromEmail = parameters["fromEmail"].ToString();
            var fromName = parameters["fromName"].ToString();
            // Convert.ToInt32 accepts a number or a numeric string, so "5" and 5 both give 5.
            int daysBefore = parameters.ContainsKey("daysBefore") ? Convert.ToInt32(parameters["daysBefore"]) : 3;

            var now = DateTimeOffset.UtcNow;
            // Accounts without a plan end are left out, so the .Value calls below always have a
            // value.
            var trials = accountRepository.GetMany(a => a.PlanStatus == PlanStatus.Trial && a.PlanEnd != null).ToList();

            // With daysBefore 3, a run on any day D picks trials ending on D+3 at any time of that
            // day.
            var expiringDay = now.UtcDateTime.Date.AddDays(daysBefore);
            foreach (var account in trials.Where(a => a.PlanEnd.Value.UtcDateTime.Date == expiringDay))
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                // Accounts with no owner are skipped silently.
                var owner = account.Users.FirstOrDefault(m => m.IsOwner);
                if (owner == null)
                {
                    continue;
                }
                Trace.TraceInformation("ExpiringTrialAccounts - {0}, {1}", account.Name, owner.User.Email);
                // daysLeft is the configured daysBefore, not a count computed from the end time.
                // trialEnd is the long date in invariant culture.
                await emailService.SendEmail(owner.User.Email, owner.User.FullName, "ExpiringTrialAccount", new
                {
                    name = owner.User.FullName.GetFirstName(),
                    accountName = account.Name,
                    daysLeft = daysBefore,
                    trialEnd = account.PlanEnd.Value.UtcDateTime.ToString("D", System.Globalization.CultureInfo.InvariantCulture)
                }, null, fromEmail, fromName, null);
            }

            Trace.TraceInformation("ExpiringTrialAccounts - finished");
        }
    }
}
