/*
 * Holds a license identifier and license data; only the data is marked encrypted.
 */
namespace Landedex.Models
{
    public class EnterpriseClientSystemSettings
    {
        public string EnterpriseLicenseId { get; set; }

        [EncryptedSetting]
        public string EnterpriseLicenseData { get; set; }
    }
}
