/*
 * Sends a welcome email to the owner of each non-enterprise account that was created on the UTC
 * calendar date a set number of days ago and still has no projects. Run reads its settings from
 * the parameters dictionary: fromEmail and fromName are required and daysAgo is optional. It then
 * selects the matching accounts and sends the emails one after another. Each email is awaited
 * before the next one starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Services;

namespace Landedex.ScheduleJobs
{
    public class WelcomeNewAccounts : IScheduleJob
    {
        private IAccountService accountService;
        private IEmailService emailService;

        public WelcomeNewAccounts(IAccountService accountService, IEmailService emailService)
        {
            this.accountService = accountService;
            this.emailService = emailService;
        }

        public async Task Run(int scheduleId, int runId, IDictionary<string, object> parameters, CancellationToken cancellationToken)
        {
            Trace.TraceInformation("WelcomeNewAccounts - started");

            // get parameters
            string fromEmail;
            // Both sender values are checked before any account is read, so a missing key stops
            // the job before any email goes out.
            if (parameters.ContainsKey("fromEmail"))
            {
                fromEmail = parameters["fromEmail"].ToString();
            }
            else
            {
                throw new ArgumentNullException("fromEmail");
            }

            string fromName;
            if (parameters.ContainsKey("fromName"))
            {
                fromName = parameters["fromName"].ToString();
            }
            else
            {
                throw new ArgumentNullException("fromName");
            }

            // The default is 7. Convert.ToInt32 accepts a number or a numeric string and throws
            // FormatException on other text. A negative value points at a future date, which no
            // account can match.
            int daysAgo = 7;
            if (parameters != null && parameters.ContainsKey("daysAgo"))
            {
                daysAgo = Convert.ToInt32(parameters["daysAgo"]);
            }

            // get accounts that were created the given number of days ago and don't have projects
            var pastDay = DateTime.UtcNow.Date.AddDays(-daysAgo);
            // Because of AsEnumerable, the date, plan and project filters run in memory over
            // whatever GetAccounts yields. Only the year, month and day of Created are compared,
            // so any time on pastDay's date matches.
            var accounts = accountService
                .GetAccounts()
                .AsEnumerable()
                .Where(a => a.Created.Day == pastDay.Day 
                    && a.Created.Month == pastDay.Month 
                    && a.Created.Year == pastDay.Year)
                .Where(a => !a.Plan.IsEnterprise
                    && a.Projects.Count == 0)
                .ToList();

            // If one send throws, the accounts after it in the list get no email in this run.
            foreach (var account in accounts)
            {
                // get the first account owner, there is always 1
				var user = account.Users.First(m => m.IsOwner).User;

                Trace.TraceInformation("WelcomeNewAccounts - {0}, {1}", account.Name, user.Email);

                // The template model is a dynamic object with a single name property, set to the
                // owner's first name.
                object model = new ExpandoObject();
                ((dynamic)model).name = user.FullName.GetFirstName();

                // send email to account owner
                await emailService.SendEmail(user.Email, user.FullName, "WelcomeNewAccount", model, null, fromEmail, fromName, null);
            }

            Trace.TraceInformation("WelcomeNewAccounts - finished");
        }
    }
}
