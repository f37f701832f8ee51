/*
 * One artifact ready for deployment: file name, display name, type, size, URL and local path.
 */
using System;

namespace Landedex.Models
{
    public class DeployableArtifact
    {
        public string FileName { get; set; }

        public string Name { get; set; }

        public ArtifactType Type { get; set; }

        public long Size { get; set; }

        public string Url { get; set; }

        public string LocalPath { get; set; }
    }
}
