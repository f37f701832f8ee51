/*
 * Holds build environment settings; four properties carry the IgnoredSetting marker, which only
 * has meaning to the code that reads these attributes.
 */
namespace Landedex.Models
{
    public class BuildEnvironmentSystemSettings
    {
        public string ArtifactStorage { get; set; }
        public string DefaultBuildWorkerImageName { get; set; }
        [IgnoredSetting]
        public string BuildCloudName { get; set; }
        [IgnoredSetting]
        public int BuildTimeoutMinutes { get; set; }
        [IgnoredSetting]
        public int ConcurrentBuildJobs { get; set; }
        [IgnoredSetting]
        public int DeploymentTimeoutMinutes { get; set; }
        [IgnoredSetting]
        public int BuildCacheSize { get; set; }
        /// <summary>
        /// Nullable, unlike the marked integers above, so an unset log size can be told apart from
        /// zero.
        /// </summary>
        public int? BuildLogSizeMb { get; set; }
        public string HotFixScriptsYaml { get; set; }
        public string ImageBuilderMetadataUrl { get; set; }
    }
}
