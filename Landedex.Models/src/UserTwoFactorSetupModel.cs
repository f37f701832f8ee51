/*
 * Two-factor setup data: QR code URL, the secret key in raw and formatted form, the entered code,
 * and recovery codes.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class UserTwoFactorSetupModel
    {
        public string QrCodeUrl { get; set; }

        [Required]
        public string SecretKey { get; set; }
        public string FormattedSecretKey { get; set; }

        [Required]
        public string AuthCode { get; set; }

        /// <summary>
        /// Required only rejects null here, so an empty array of recovery codes passes validation.
        /// </summary>
        [Required]
        public string[] RecoveryCodes { get; set; }
    }
}
