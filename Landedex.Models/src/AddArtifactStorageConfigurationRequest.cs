/*
 * Shapes for a request that adds an artifact storage. The request has a required name and a type
 * picked from the ArtifactStorageType string constants, and it carries its settings as an untyped
 * object. Three settings classes are declared here to fill that object.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class AddArtifactStorageConfigurationRequest
    {
        [Required]
        public string Name { get; set; }

        [Required]
        public string StorageType { get; set; }

        /// <summary>
        /// Declared as object, so nothing in these types ties a StorageType value to a settings
        /// class.
        /// </summary>
        public object Settings { get; set; }
    }

    public class ArtifactStorageSettingsAzure
    {
        public string AccountName { get; set; }

        public string AccountAccessKey { get; set; }
    }

    public class ArtifactStorageSettingsGoogle
    {
        public string ServiceAccountEmail { get; set; }
        
        public string ServiceAccountCertificateBase64 { get; set; }

        public string BucketName { get; set; }
    }

    public class ArtifactStorageSettingsFileSystem
    {
        public string Path { get; set; }
    }

    public class ArtifactStorageType
    {
        /// <summary>
        /// Each value equals its member name through nameof, so Azure is "Azure".
        /// </summary>
        public const string Azure = nameof(Azure);
        public const string Google = nameof(Google);
        public const string AmazonS3 = nameof(AmazonS3);
        public const string FileSystem = nameof(FileSystem);
    }
}
