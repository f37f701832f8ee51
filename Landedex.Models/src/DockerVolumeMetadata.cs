namespace Landedex.Models
{
    /// <summary>
    /// Docker volume metadata
    /// </summary>
    public partial class DockerVolumeMetadata
    {
        /// <summary>
        /// Volume name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Volume mount point
        /// </summary>
        public string Mountpoint { get; set; }

        /// <summary>
        /// Name and Mountpoint both start null until set.
        /// </summary>
        public DockerVolumeMetadata() {}
    }
}
