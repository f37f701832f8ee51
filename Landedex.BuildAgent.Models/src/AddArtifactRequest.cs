/*
 * Holds the file name, display name, type, storage type and byte size for adding one artifact.
 * StorageType is a plain string, so nothing here limits it to the ArtifactStorageType constants.
 */
using System;

namespace Landedex.BuildAgent.Models
{
    public class AddArtifactRequest
    {
        public string FileName { get; set; }

        public string Name { get; set; }

        public string Type { get; set; }

        public string StorageType { get; set; }

        public long Size { get; set; }
    }
}
