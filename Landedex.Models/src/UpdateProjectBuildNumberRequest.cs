namespace Landedex.Models
{
    /// <summary>
    /// Update project next build sequence number.
    /// </summary>
    public class UpdateProjectBuildNumberRequest
    {
        /// <summary>
        /// Gets or sets the next build number.
        /// </summary>
        /// <value>
        /// The next build number.
        /// </value>
        public int NextBuildNumber { get; set; }
    }
}
