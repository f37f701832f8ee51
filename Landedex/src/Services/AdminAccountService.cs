/*
 * Administers accounts from the admin side: paging and reading non-admin accounts, and creating or
 * editing them together with a dedicated plan. Creation builds a plan and account, adds
 * Administrator and User system roles, commits, then invites the first administrator through the
 * account user service. Updates write the same limits onto both the account and its plan and can
 * replace pending invitations with a fresh one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Landedex.Models;
using Landedex.Entities;
using Landedex.Repositories;
using Landedex.Utilities;
using Microsoft.EntityFrameworkCore;

namespace Landedex.Services
{
    public class AdminAccountService : IAdminAccountService
    {
        private IAccountRepository accountRepository;
        private IPlanRepository planRepository;
        private IRoleService roleService;
        private IAccountUserService accountUserService;
        private IUserInvitationRepository userInvitationRepository;
        private IUnitOfWork unitOfWork;        

        public AdminAccountService(IPlanRepository planRepository, IAccountRepository accountRepository, IRoleService roleService, IAccountUserService accountUserService, IUserInvitationRepository userInvitationRepository, IUnitOfWork unitOfWork)
        {
            this.planRepository = planRepository;
            this.accountRepository = accountRepository;
            this.roleService = roleService;
            this.accountUserService = accountUserService;
            this.userInvitationRepository = userInvitationRepository;
            this.unitOfWork = unitOfWork; 
        }

        /// <summary>
        /// pageIndex is zero-based. Example: 45 accounts with pageSize 20 give Ceiling(45 / 20.0) =
        /// 3 pages; pageIndex 2 skips 40 and takes 5, with HasPreviousPage true and HasNextPage
        /// false because 3 &lt; 3 fails.
        /// </summary>
        public AccountOnPremisePagedResults GetOnPremiseAccountsPaged(int pageIndex, int pageSize)
        {
            var accountsQuery = accountRepository.GetMany(a => !a.IsAdmin).OrderBy(a => a.Name);
            // Count runs as its own query, separate from the page query below, over the same
            // filtered and name-ordered set.
            var pagesCount = (int)Math.Ceiling((double)accountsQuery.Count() / pageSize);

            // Ordering by name before Skip and Take gives each page a fixed position in the
            // sequence.
            var accounts = accountsQuery.Skip(pageIndex * pageSize).Take(pageSize);

            return new AccountOnPremisePagedResults { 
                List = accounts.Select(account => new AccountOnPremiseModel {
                    AccountId = account.AccountId,
                    Name = account.Name,
                    PrivateProjectsLimit = account.Plan.PrivateProjectsLimit,
                    ConcurrentJobs = account.Plan.ConcurrentJobs,
                    Created = account.Created,
                    UsersCount = account.Users.Count
                }).ToList(),
                TotalPages = pagesCount,
                HasPreviousPage = pageIndex > 0,
                HasNextPage = (pageIndex + 1) < pagesCount
            };
        }

        public AccountOnPremiseModel GetOnPremiseAccount(int accountId)
        {
            var account = accountRepository.GetMany(a => a.AccountId == accountId)
                .Include(a => a.Plan)
                .FirstOrDefault();

            if (account == null)
            {
                throw new ResourceNotFoundException("Account not found or access denied.");
            }
            
            // ToOnPremiseModel also reads the account's Users and UserInvitations.
            return ToOnPremiseModel(account);
        }

        public async Task AddOnPremiseAccount(User adminUser, AddAccountOnPremiseRequest request)
        {
            // Account names must be unique; the check runs before anything is created.
            if (accountRepository.Get(a => a.Name == request.Name) != null)
                throw new ArgumentNullException("Account name is already taken.");

            // Each account gets its own zero-price plan named after the account, holding the
            // request's project, job and timeout limits.
            var plan = new Plan()
            {
                PlanId = StringExtensions.GenerateId(),
                Name = "Account plan: " + request.Name,
                Price = 0,
                Interval = "month",
                PrivateRepositoriesAllowed = true,
                PrivateRepositoriesLimit = -1,
                PrivateProjectsLimit = request.PrivateProjectsLimit,
                ConcurrentJobs = request.ConcurrentJobs,
                PrivateCloudConcurrentJobs = request.PrivateCloudConcurrentJobs,
                BuildTimeoutMinutes = request.BuildTimeoutMinutes,
                TrialBuildsNumber = -1,
                BuildCacheSize = 1000000,
                ArtifactStorageSize = -1,                    
                ScheduledBuildsAllowed = request.ScheduledBuildsAllowed,
                BuildCloudName = request.BuildCloudName
            };

            // Create account
            var account = new Account
            {
                IsAdmin = false,
                Name = request.Name,
                Created = DateTime.UtcNow,
                Plan = plan,
                PlanId = plan.PlanId,
                PlanStatus = "active",
                PlanStart = DateTime.UtcNow,
                PlanEnd = null,
                BuildCloudName = plan.BuildCloudName,
                BuildCacheSize = plan.BuildCacheSize,
                ScheduledBuildsAllowed = plan.ScheduledBuildsAllowed,                    
                ArtifactStorageSize = plan.ArtifactStorageSize,                    
                BuildTimeoutMinutes = plan.BuildTimeoutMinutes,
                DeploymentTimeoutMinutes = request.DeploymentTimeoutMinutes
            };
            // Several plan values are copied onto the account itself, and ToOnPremiseModel reads
            // cloud, timeout and scheduling settings from the account rather than the plan.
            accountRepository.Add(account);
            // Only the Administrator role is kept, since the invitation below grants it;
            // UpdateOnPremiseAccount later finds it again as the system role named Administrator.
            var accountAdminRole = roleService.AddSystemRole(account, "Administrator");
            roleService.AddSystemRole(account, "User");
            // The commit comes before the invitation because InviteUser stores an invitation
            // pointing at this account and commits on its own.
            unitOfWork.Commit();

            // Send invitation
            await accountUserService.InviteUser(account, adminUser, request.InvitationEmail, accountAdminRole);
        }

        public async Task UpdateOnPremiseAccount(User adminUser, UpdateAccountOnPremiseRequest request)
        {
            if (accountRepository.Get(a => a.Name == request.Name && a.AccountId != request.AccountId) != null)
                throw new ArgumentNullException("Account name is already taken.");

            var account = accountRepository.Get(a => a.AccountId == request.AccountId);
            account.Name = request.Name;
            // The plan name follows the account name, as on creation.
            account.Plan.Name = "Account plan: " + request.Name;
            account.Plan.PrivateProjectsLimit = request.PrivateProjectsLimit;
            account.Plan.ConcurrentJobs = request.ConcurrentJobs;
            // Chained assignments give account and plan the same value, keeping the copies made at
            // creation in step.
            account.ScheduledBuildsAllowed = account.Plan.ScheduledBuildsAllowed = request.ScheduledBuildsAllowed;
            account.BuildCloudName = account.Plan.BuildCloudName = request.BuildCloudName;
            account.BuildTimeoutMinutes = account.Plan.BuildTimeoutMinutes = request.BuildTimeoutMinutes;
            account.DeploymentTimeoutMinutes = request.DeploymentTimeoutMinutes;
            account.AllowBuildCloudOverride = request.AllowBuildCloudOverride;
            account.AllowCustomBuildEnvironment = request.AllowCustomBuildEnvironment;
            account.Plan.PrivateCloudConcurrentJobs = request.PrivateCloudConcurrentJobs;

            // Resend admin invitation
            if (request.ResendInvitation)
            {
                // Remove all pending invitations
                foreach (var invitation in account.UserInvitations.ToList())
                {
                    // Deleting every pending invitation clears the way for InviteUser, whose
                    // per-account-and-email duplicate check would otherwise throw when the same
                    // address is invited again. ToList copies the collection so deletions do not
                    // alter it during enumeration.
                    userInvitationRepository.Delete(invitation);
                }
            }

            // Field changes and invitation deletions are committed together before the new
            // invitation is created.
            unitOfWork.Commit();

            // Send invitation
            if (request.ResendInvitation)
            {
                // Finds the Administrator system role added by AddOnPremiseAccount.
                var accountAdminRole = account.Roles.FirstOrDefault(r => r.IsSystem && r.Name == "Administrator");
                await accountUserService.InviteUser(account, adminUser, request.InvitationEmail, accountAdminRole);
            }
        }

        /// <summary>
        /// Builds the admin view of one account; a missing DeploymentTimeoutMinutes is shown as 20.
        /// </summary>
        private AccountOnPremiseModel ToOnPremiseModel(Account account)
        {
            var model = new AccountOnPremiseModel
            {
                AccountId = account.AccountId,
                Name = account.Name,
                PrivateProjectsLimit = account.Plan.PrivateProjectsLimit,
                ConcurrentJobs = account.Plan.ConcurrentJobs,
                ScheduledBuildsAllowed = account.ScheduledBuildsAllowed,
                BuildCloudName = account.BuildCloudName,
                BuildTimeoutMinutes = account.BuildTimeoutMinutes,
                DeploymentTimeoutMinutes = account.DeploymentTimeoutMinutes ?? 20,
                AllowBuildCloudOverride = account.AllowBuildCloudOverride,
                AllowCustomBuildEnvironment = account.AllowCustomBuildEnvironment,
                PrivateCloudConcurrentJobs = account.Plan.PrivateCloudConcurrentJobs,
                UsersCount = account.Users.Count
            };

            // With no members yet, the contact email is that of the first pending invitation; once
            // members exist it is the owner's email. InvitationEmail stays null when neither is
            // found.
            if (model.UsersCount == 0)
            {
                var invitation = account.UserInvitations.FirstOrDefault();
                if (invitation != null)
                {
                    model.InvitationEmail = invitation.Email;
                }
            }
            else
            {
                var membership = account.Users.FirstOrDefault(u => u.IsOwner);
                if (membership != null)
                {
                    model.InvitationEmail = membership.User.Email;
                }
            }

            return model;
        }
    }
}
