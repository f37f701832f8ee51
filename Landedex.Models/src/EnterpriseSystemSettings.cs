/*
 * Settings for distribution storage, enterprise email and license signing; the storage account
 * name, access key and signing key are marked encrypted.
 */
namespace Landedex.Models
{
    public class EnterpriseSystemSettings
    {
        [EncryptedSetting]
        public string DistStorageAccountName { get; set; }

        [EncryptedSetting]
        public string DistStorageAccountAccessKey { get; set; }

        public string DistStorageContainerName { get; set; }

        /// <summary>
        /// Unit is minutes; as an int it is zero when unset.
        /// </summary>
        public int DistDownloadUrlLifetimeMinutes { get; set; }

        public string EnterpriseMailingList { get; set; }

        public string EnterpriseEmailName { get; set; }

        public string EnterpriseEmailAddress { get; set; }

        [EncryptedSetting]
        public string LicenseSigningKey { get; set; }

        /// <summary>
        /// Unit is days; as an int it is zero when unset.
        /// </summary>
        public int LicenseGracePeriodDays { get; set; }        
    }
}
