/*
 * Keeps the license id plain and marks the license data with EncryptedSetting.
 */
namespace Landedex.Models
{
    public class ServerLicensingClientSystemSettings
    {
        public string ServerLicenseId { get; set; }

        [EncryptedSetting]
        public string ServerLicenseData { get; set; }
    }
}
