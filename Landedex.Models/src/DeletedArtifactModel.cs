/*
 * Describes a deleted artifact by id, file name, storage path and creation time; ArtifactStorageId
 * is nullable.
 */
using System;

namespace Landedex.Models
{
    public class DeletedArtifactModel
    {
        public int ArtifactId { get; set; }

        public string FileName { get; set; }

        public string ArtifactsStoragePath { get; set; }

        public int? ArtifactStorageId { get; set; }

        public DateTimeOffset Created { get; set; }
    }
}
