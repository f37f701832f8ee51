using System;

namespace Landedex.Models
{
    /// <summary>
    /// License information.
    /// </summary>
    public class ServerLicenseModel
    {
        /// <summary>
        /// Gets or sets the unique Id of license assigned by license manager.
        /// </summary>
        /// <value>
        /// The license Id.
        /// </value>
        public string LicenseId { get; set; }

        /// <summary>
        /// Gets the name of account this license was activated for.
        /// </summary>
        /// <value>
        /// The name of account.
        /// </value>
        public string AccountName { get; set; }

        /// <summary>
        /// Gets or sets the human readable plan name. This field can be <c>null</c> for licenses provided via contingency key.
        /// </summary>
        /// <value>
        /// The name of plan.
        /// </value>
        public string PlanName { get; set; }

        /// <summary>
        /// Gets or sets the status of the plan. It shows description.
        /// </summary>
        /// <value>
        /// The status.
        /// </value>
        public string PlanStatus { get; set; }

        /// <summary>
        /// Gets or sets the number of users.
        /// </summary>
        /// <value>
        /// The number of users.
        /// </value>
        public int UsersNumber { get; set; }

        /// <summary>
        /// Gets or sets the number of organizations a user can belong to. It is <c>-1</c> for unlimited organizations plan.
        /// </summary>
        /// <value>
        /// The number of organizations a user can belong to.
        /// </value>
        public int OrgsNumber { get; set; }

        /// <summary>
        /// Gets or sets the time of issuance.
        /// </summary>
        /// <value>
        /// The time of issuance.
        /// </value>
        public DateTimeOffset IssuanceDate { get; set; }

        /// <summary>
        /// Gets or sets the renewal date. It is <c>null</c> when there is no recurring payments.
        /// </summary>
        /// <value>
        /// The renewal date.
        /// </value>
        public DateTimeOffset? RenewalDate { get; set; }

        /// <summary>
        /// Gets or sets the expiration date. It is <c>null</c> if the license is not subscription-based.
        /// </summary>
        /// <value>
        /// The expiration date.
        /// </value>
        public DateTimeOffset? ExpirationDate { get; set; }
    }
}
