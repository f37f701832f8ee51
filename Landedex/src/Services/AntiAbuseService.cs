/*
 * Answers abuse checks on sign-up data and keeps abuse counters. An e-mail address is reduced to a
 * lower-cased domain, which is looked up in the free-mail and spam lists, and an IP address is
 * looked up in the blacklist. The per-account and per-user counters are hash fields under one
 * cache key per id. Blocking an account writes through the account repository and commits at once.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Landedex.Entities;
using Landedex.Models;
using Landedex.Repositories;

namespace Landedex.Services
{
    /// <summary>
    /// The e-mail lists are keyed by domain; a free-mail row flagged Sha1 holds the SHA-1 of the
    /// domain instead of the domain itself. The counters live in the cache.
    /// </summary>
    public class AntiAbuseService : IAntiAbuseService
    {
        /// <summary>
        /// Length of the window set on a user's counter key by IncrementEmailChangeAttempts. It is
        /// applied once, when the key is created, so later increments don't extend it.
        /// </summary>
        private static readonly TimeSpan EmailChangeAttemptsPeriod = TimeSpan.FromDays(1);

        private IFreeEmailRepository freeEmailRepository;
        private ISpamEmailRepository spamEmailRepository;
        private IBlacklistedIPRepository blacklistedIPRepository;
        private IAccountRepository accountRepository;
        private IEncryptionService encryptionService;
        private ICacheService cache;
        private IUnitOfWork unitOfWork;

        public AntiAbuseService(IFreeEmailRepository freeEmailRepository, ISpamEmailRepository spamEmailRepository, IBlacklistedIPRepository blacklistedIPRepository,
            IAccountRepository accountRepository, IEncryptionService encryptionService, ICacheService cache, IUnitOfWork unitOfWork)
        {
            this.freeEmailRepository = freeEmailRepository;
            this.spamEmailRepository = spamEmailRepository;
            this.blacklistedIPRepository = blacklistedIPRepository;
            this.accountRepository = accountRepository;
            this.encryptionService = encryptionService;
            this.cache = cache;
            this.unitOfWork = unitOfWork;
        }

        public bool IsFreeEmail(string email)
        {
            return GetFreeEmailDomain(email) != null;
        }

        public bool IsDisposableEmail(string email)
        {
            var domain = GetFreeEmailDomain(email);
            // A domain that has no free-mail row comes back as null, so it counts as not
            // disposable.
            return domain != null && domain.Disposable;
        }

        public bool IsSpamEmail(string email)
        {
            var domain = GetDomain(email);
            // Only rows holding the plain domain are checked. Unlike the free-mail list, no hashed
            // form is tried.
            return domain != null && spamEmailRepository.Get(s => s.Domain == domain) != null;
        }

        public bool IsBlacklistedIP(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip))
            {
                return false;
            }
            var address = ip.Trim();
            return blacklistedIPRepository.Get(b => b.Address == address) != null;
        }

        /// <summary>
        /// Only free and trial accounts are blocked this way; a paying account is left as it is.
        /// </summary>
        public void BlockFreeOrTrialAccount(Account account, string reason)
        {
            if (account.PlanId != Plans.Free && account.PlanId != Plans.Trial && account.PlanId != Plans.ServerTrial)
            {
                Trace.TraceWarning("Account {0} on plan {1} is not blocked: {2}", account.Name, account.PlanId, reason);
                return;
            }

            account.Blocked = true;
            // Each block adds its own "Account blocked: reason" line under any existing notes, so
            // repeated blocks pile up reasons rather than replace them.
            account.Notes = string.IsNullOrEmpty(account.Notes) ? "Account blocked: " + reason : account.Notes + Environment.NewLine + "Account blocked: " + reason;
            account.Updated = DateTimeOffset.UtcNow;
            accountRepository.Update(account);
            // The change is committed at once, together with anything else pending in the same
            // unit of work.
            unitOfWork.Commit();
        }

        public Task<int> GetAccountUserInvitations(int accountId)
        {
            return cache.HashGetCounterAsync(AccountCountersKey(accountId), "UserInvitations");
        }

        public Task<int> IncrementAccountUserInvitations(int accountId, int addedInvitations)
        {
            // No expiry is set on the account key here, unlike the user key in
            // IncrementEmailChangeAttempts.
            return cache.HashIncrementAsync(AccountCountersKey(accountId), "UserInvitations", addedInvitations);
        }

        public Task<int> GetEmailChangeAttempts(int userId)
        {
            return cache.HashGetCounterAsync(UserCountersKey(userId), "EmailChangeAttempts");
        }

        /// <summary>
        /// The counter runs for a day from its first change.
        /// </summary>
        public async Task<int> IncrementEmailChangeAttempts(int userId, int number)
        {
            var key = UserCountersKey(userId);
            // Existence is read before the increment, because the increment creates the key and a
            // later check would always find it. The expiry covers the whole user key, so any other
            // field stored under it expires with it.
            var isNew = !await cache.ExistsAsync(key);
            var attempts = await cache.HashIncrementAsync(key, "EmailChangeAttempts", number);
            if (isNew)
            {
                await cache.ExpireAsync(key, EmailChangeAttemptsPeriod);
            }
            return attempts;
        }

        private FreeEmail GetFreeEmailDomain(string email)
        {
            var domain = GetDomain(email);
            if (domain == null)
            {
                return null;
            }
            var hash = encryptionService.Sha1(domain);
            // Matches either a plain row whose Domain is the domain, or a Sha1 row whose Domain is
            // the domain's hash, so one lookup covers both forms.
            return freeEmailRepository.Get(f => (f.Domain == domain && !f.Sha1) || (f.Domain == hash && f.Sha1));
        }

        private static string GetDomain(string email)
        {
            var at = email == null ? -1 : email.LastIndexOf('@');
            return at < 0 || at == email.Length - 1 ? null : email.Substring(at + 1).Trim().ToLowerInvariant();
        }

        private static string AccountCountersKey(int accountId)
        {
            return $"anti_abuse_account_{accountId}";
        }

        private static string UserCountersKey(int userId)
        {
            return $"anti_abuse_user_{userId}";
        }
    }
}
