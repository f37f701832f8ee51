/*
 * Holds AWS credentials, both marked with EncryptedSetting.
 */
namespace Landedex.Models
{
    public class AwsSystemSettings
    {
        [EncryptedSetting]
        public string AccessKeyId { get; set; }
        [EncryptedSetting]
        public string SecretAccessKey { get; set; }
    }
}
