namespace Landedex.Models
{
    /// <summary>
    /// Docker version
    /// </summary>
    public partial class DockerVersion
    {
        /// <summary>
        /// Client and Server versions are reported separately, and both start null until set.
        /// </summary>
        public VersionData Client { get; set; }
    
        public VersionData Server { get; set; }

        public DockerVersion() {}
    
        public partial class VersionData
        {
            /// <summary>
            /// Docker version
            /// </summary>
            public string Version { get; set; }
        
            /// <summary>
            /// Operating system hosting Docker
            /// </summary>
            public DockerImageOs Os { get; set; }
        
            /// <summary>
            /// Indicates whether Docker is running in experimental mode
            /// </summary>
            public bool Experimental { get; set; }

            /// <summary>
            /// Experimental defaults to false. Version starts null.
            /// </summary>
            public VersionData() {}
        }
    }
}
