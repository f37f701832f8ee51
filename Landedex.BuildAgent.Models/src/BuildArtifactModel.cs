/*
 * A built artifact with its path, names, URL and byte size. Unlike ArtifactModel, Type is
 * Landedex.Deploy.ArtifactType rather than a string, and Size is not nullable.
 */
using System;

namespace Landedex.BuildAgent.Models
{
    public class BuildArtifactModel
    {
        public string Path { get; set; }
        public string FileName { get; set; }
        public string Name { get; set; }
        public Landedex.Deploy.ArtifactType Type { get; set; }
        public string Url { get; set; }
        public long Size { get; set; }
    }
}
