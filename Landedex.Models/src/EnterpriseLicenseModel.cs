/*
 * Plain data holder for one license: its id, account, plan name and status, user count and three
 * dates.
 */
using System;

namespace Landedex.Models
{
    public class EnterpriseLicenseModel
    {
        public string LicenseId { get; set; }
        public string AccountName { get; set; }
        public string PlanName { get; set; }
        public string PlanStatus { get; set; }
        public int UsersNumber { get; set; }
        public DateTimeOffset IssuanceDate { get; set; }
        /// <summary>
        /// Renewal and expiration dates are nullable, unlike the issuance date.
        /// </summary>
        public DateTimeOffset? RenewalDate { get; set; }
        public DateTimeOffset? ExpirationDate { get; set; }
    }
}
