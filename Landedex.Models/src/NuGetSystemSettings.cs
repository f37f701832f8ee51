/*
 * The feed page size is nullable; the Azure storage connection string is marked EncryptedSetting.
 */
namespace Landedex.Models
{
    public class NuGetSystemSettings
    {
        public int? NuGetFeedPageSize { get; set; }
        [EncryptedSetting]
        public string AzureStorageConnectionString { get; set; }
        public bool UseStorageForReadingPackages { get; set; }
    }
}
