/*
 * Holds registration controls: an activation flag, email blocking flags, per-provider minimum ages
 * in hours for free accounts, and reCAPTCHA keys.
 */
namespace Landedex.Models
{
    public class RegistrationSystemSettings
    {
        public bool EnableAccountActivation { get; set; }
        public bool BlockDisposableEmails { get; set; }
        public bool BlockSpamEmails { get; set; }

        /// <summary>
        /// Nullable, so each provider's minimum age may be left unset.
        /// </summary>
        public int? MinAgeFreeGitHubAccountsHours { get; set; }
        public int? MinAgeFreeBitbucketAccountsHours { get; set; }
        public int? MinAgeFreeGitLabAccountsHours { get; set; }

        public string RecaptchaPublicKey { get; set; }
        [EncryptedSetting]
        public string RecaptchaSecretKey { get; set; }
    }
}
