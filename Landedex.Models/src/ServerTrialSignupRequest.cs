/*
 * Server trial signup. Only Email is required: FullName and Password carry no validation
 * attribute, whatever NewUser holds. The request also holds a subscription flag and a reCAPTCHA
 * response.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class ServerTrialSignupRequest
    {
        public bool NewUser { get; set; }
        public string FullName { get; set; }
        [Required]
        public string Email { get; set; }
        public string Password { get; set; }

        public bool SubscribeServerUpdates { get; set; }

        public string RecaptchaResponse { get; set; }
    }
}
