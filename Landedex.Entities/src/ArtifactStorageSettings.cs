/*
 * Holds one artifact storage's settings as a JSON string, keyed by that storage's id, so each
 * storage has at most one settings row.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Landedex.Entities
{
    public class ArtifactStorageSettings
    {
        [Key]
        public int ArtifactStorageId { get; set; }
        [Required]
        public virtual ArtifactStorage ArtifactStorage { get; set; }
        public string SettingsJson { get; set; }
    }
}
