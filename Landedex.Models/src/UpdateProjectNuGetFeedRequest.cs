namespace Landedex.Models
{
    /// <summary>
    /// Update project feed settings.
    /// </summary>
    public class UpdateProjectNuGetFeedRequest
    {
        /// <summary>
        /// Gets or sets the new package identifier.
        /// </summary>
        /// <value>
        /// The package identifier.
        /// </value>
        public string RenamedFeedId { get; set; }
    }
}
