namespace Landedex.Models
{
    /// <summary>
    /// Docker image metadata
    /// </summary>
    public partial class DockerImageMetadata
    {
        /// <summary>
        /// Image OS
        /// </summary>
        public DockerImageOs Os { get; set; }

        /// <summary>
        /// Image OS version if available (typically for Windows images)
        /// </summary>
        public string OsVersion { get; set; }

        /// <summary>
        /// Image architecture
        /// </summary>
        public string Architecture { get; set; }

        /// <summary>
        /// OsVersion and Architecture start null. OsVersion is often left unset for non-Windows
        /// images.
        /// </summary>
        public DockerImageMetadata() {}
    }
}
