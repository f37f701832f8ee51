/*
 * Holds a signing key marked EncryptedSetting and a grace period counted in days.
 */
namespace Landedex.Models
{
    public class ServerLicensingSystemSettings
    {
        [EncryptedSetting]
        public string LicenseSigningKey { get; set; }

        public int LicenseGracePeriodDays { get; set; }
    }
}
