/*
 * Artifact storage configuration tied to an account by AccountId, with its untyped Settings object
 * and timestamps. Updated is nullable, while Created always holds a value.
 */
using System;

namespace Landedex.Models
{
    public class ArtifactStorageConfigurationModel
    {
        public int ArtifactStorageId { get; set; }
        public int AccountId { get; set; }
        public string Name { get; set; }
        public string StorageType { get; set; }
        public object Settings { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
    }
}
