using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    /// <summary>
    /// Adds an artifact file to version.
    /// </summary>
    public class AddProjectVersionFileRequest
    {
        /// <summary>
        /// The version identifier.
        /// </summary>
        public int ProjectVersionId { get; set; }

        /// <summary>
        /// Gets or sets the storage path.
        /// </summary>
        /// <value>
        /// The storage path.
        /// </value>
        [Required]
        public string StoragePath { get; set; }
    }
}
