/*
 * String constants naming build cache storage types. The set differs from ArtifactStorageType,
 * with Rackspace and Landedex and no FileSystem.
 */
namespace Landedex.BuildAgent.Models
{
    public class BuildCacheType
    {
        public const string Azure = "Azure";
        public const string Google = "Google";
        public const string AmazonS3 = "AmazonS3";
        public const string Rackspace = "Rackspace";
        public const string Landedex = "Landedex";
    }
}
