/*
 * Contract for enterprise trial signups: submitting one with contact details, client IP and a
 * recaptcha response, then listing, reading, approving or rejecting them by id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Landedex.Models;

namespace Landedex.Services
{
    public interface IEnterpriseTrialSignupService
    {
        Task EnterpriseTrialSignup(string firstName, string lastName, string email, string companyName,
            string companyWebsite, string clientIP, string recaptchaResponse);

        IEnumerable<EnterpriseTrialSignupModel> GetEnterpriseTrialSignups();

        EnterpriseTrialSignupModel GetEnterpriseTrialSignup(int enterpriseTrialSignupId);

        Task ApproveEnterpriseTrialSignup(int enterpriseTrialSignupId);

        /// <summary>
        /// Unlike approval, rejection returns void and completes synchronously.
        /// </summary>
        void RejectEnterpriseTrialSignup(int enterpriseTrialSignupId);
    }
}
