using System;
using System.IO;

namespace Landedex.Models
{
    public partial class ArtifactContentsModel
    {
        /// <summary>
        /// Artifact content as <see cref="Stream"/>
        /// </summary>
        public Stream Stream { get; set; }
    
        /// <summary>
        /// Artifact download URL
        /// </summary>
        public string DownloadUrl { get; set; }

        /// <summary>
        /// Stream and DownloadUrl both start null, so a reader cannot assume either one carries the
        /// content.
        /// </summary>
        public ArtifactContentsModel() {}
    }

    public partial class ArtifactModel
    {
        /// <summary>
        /// Artifact file name
        /// </summary>
        public string FileName { get; set; }
    
        /// <summary>
        /// Artifact display name
        /// </summary>
        public string Name { get; set; }
    
        /// <summary>
        /// Artifact type
        /// </summary>
        public string Type { get; set; }
    
        /// <summary>
        /// Artifact size in bytes
        /// </summary>
        public long? Size { get; set; }
    
        /// <summary>
        /// Artifact download URL
        /// </summary>
        public string Url { get; set; }
    
        /// <summary>
        /// Artifact creation timestamp
        /// </summary>
        public DateTimeOffset Created { get; set; }

        /// <summary>
        /// Size is nullable here, unlike BuildArtifactModel.Size, so an unknown size stays null
        /// rather than reading as zero bytes. Created starts at DateTimeOffset.MinValue until set.
        /// </summary>
        public ArtifactModel() {}
    }
    
    public partial class NotificationArtifactModel : ArtifactModel
    {
        /// <summary>
        /// Permanent link
        /// </summary>
        public string Permalink { get; set; }

        /// <summary>
        /// Keeps every artifact field and adds only Permalink, which starts null.
        /// </summary>
        public NotificationArtifactModel() {}
    }
    
    /// <summary>
    /// Build artifact model
    /// </summary>
    public partial class BuildArtifactModel
    {
        /// <summary>
        /// Path to the artifact
        /// </summary>
        public string Path { get; set; }
    
        /// <summary>
        /// Artifact name (file name)
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Artifact display name
        /// </summary>
        public string Name { get; set; }


        /// <summary>
        /// Artifact type
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// URL to get artifact content
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Artifact size in bytes
        /// </summary>
        public long Size { get; set; }

        /// <summary>
        /// Size is a plain long, so an unset size and an empty file both read as 0.
        /// </summary>
        public BuildArtifactModel() {}
    }
}
