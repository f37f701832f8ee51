/*
 * Request for adding a build cache, alongside settings classes for four backends and the CacheType
 * string constants. Like the artifact storage request, it has a required Name and CacheType plus
 * an object Settings whose concrete shape the caller chooses.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class AddBuildCacheConfigurationRequest
    {
        [Required]
        public string Name { get; set; }

        [Required]
        public string CacheType { get; set; }

        /// <summary>
        /// Typed as object, so the pairing of a CacheType value with a settings class is left to
        /// whatever code reads it, not to the type system.
        /// </summary>
        public object Settings { get; set; }
    }

    /// <summary>
    /// Settings for CacheType Landedex: an internal and an external server URL and a signing key.
    /// </summary>
    public class BuildCacheSettingsLandedexStorage
    {
        public string StorageServerUrl { get; set; }
        public string ExternalStorageServerUrl { get; set; }
        public string SigningPrivateKeyBase64 { get; set; }
    }

    public class BuildCacheSettingsAzure
    {
        public string AccountName { get; set; }

        public string AccountAccessKey { get; set; }
    }

    public class BuildCacheSettingsGoogle
    {
        public string ServiceAccountEmail { get; set; }

        public string ServiceAccountCertificateBase64 { get; set; }

        public string BucketName { get; set; }
    }

    /// <summary>
    /// Rackspace is the only backend here with a proxy: CacheProxyUrl sits beside
    /// ProxySigningPrivateKeyBase64. GenerateInternalTempUrls is a plain bool and reads as false
    /// when omitted.
    /// </summary>
    public class BuildCacheSettingsRackspace
    {
        public string AccountName { get; set; }

        public string AccountApiKey { get; set; }

        public string RegionName { get; set; }

        public string CacheProxyUrl { get; set; }

        public bool GenerateInternalTempUrls { get; set; }

        public string ProxySigningPrivateKeyBase64 { get; set; }
    }

    /// <summary>
    /// Values equal member names, so Landedex is "Landedex"; renaming changes stored text.
    /// </summary>
    public class BuildCacheType
    {
        public const string Azure = nameof(Azure);
        public const string Google = nameof(Google);
        public const string AmazonS3 = nameof(AmazonS3);
        public const string Rackspace = nameof(Rackspace);
        public const string Landedex = nameof(Landedex);
    }
}
