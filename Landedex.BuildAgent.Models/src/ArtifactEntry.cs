using System;

namespace Landedex.BuildAgent.Models
{
    /// <summary>
    /// One entry from the configuration's Artifacts list. Type is free text and is not checked
    /// against the listed values here.
    /// </summary>
    public class ArtifactEntry
    {
        /// <summary>
        /// Path to artifact
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Custom artifact name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// webdeployPackage, zip, file, nuget, or java
        /// </summary>
        public string Type { get; set; }
    }
}
