/*
 * Signup input; validation requires FullName, Email and Password, while PlanId, Invitation and the
 * reCAPTCHA response are optional. The terms-of-service and subscription flags are plain booleans
 * that default to false, and no attribute here forces AgreeTermsOfService to be true.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class SignupRequest
    {
		public string PlanId { get; set; }
        [Required]
        public string FullName { get; set; }
        [Required]
        public string Email { get; set; }
        [Required]
        public string Password { get; set; }
        public string Invitation { get; set; }
        public string RecaptchaResponse { get; set; }
        public bool AgreeTermsOfService { get; set; }
        public bool SubscribeCompanyUpdates { get; set; }
        public bool SubscribeTechnicalUpdates { get; set; }
	}
}
