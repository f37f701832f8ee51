namespace Landedex.Models
{
    /// <summary>
    /// Docker container metadata
    /// </summary>
    public partial class DockerContainerMetadata
    {
        /// <summary>
        /// Starts null, not as an empty array, unlike the list properties in the configuration
        /// models.
        /// </summary>
        public Mount[] Mounts { get; set; }

        public DockerContainerMetadata() {}
    
        public partial class Mount
        {
            public MountType Type { get; set; }

            /// <summary>
            /// Mount name
            /// </summary>
            public string Name { get; set; }

            /// <summary>
            /// Mount source
            /// </summary>
            public string Source { get; set; }

            /// <summary>
            /// Mount container destination
            /// </summary>
            public string Destination { get; set; }

            public Mount() {}
        }
    
        /// <summary>
        /// Bind is the first member, so an unset Mount.Type reads as Bind.
        /// </summary>
        public enum MountType
        {
            Bind,
            Volume
        }
    }
}
