/*
 * Update request for an artifact storage, picked by ArtifactStorageId. It has no StorageType, so
 * only the name and settings are sent.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class UpdateArtifactStorageConfigurationRequest
    {
        public int ArtifactStorageId { get; set; }

        [Required]
        public string Name { get; set; }

        public object Settings { get; set; }
    }
}
