/*
 * Artifact details in which Size is nullable, so an unknown size stays null rather than becoming
 * zero.
 */
using System;

namespace Landedex.BuildAgent.Models
{
    public class ArtifactModel
    {
        public string FileName { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public long? Size { get; set; }
        public string Url { get; set; }
    }
}
