namespace Landedex.Models
{
    /// <summary>
    /// Build results
    /// </summary>
    public class ProjectBuildResults
    {
        /// <summary>
        /// Gets or sets the project.
        /// </summary>
        /// <value>
        /// The project.
        /// </value>
        public ProjectModel Project { get; set; }

        /// <summary>
        /// Gets or sets the build.
        /// </summary>
        /// <value>
        /// The build.
        /// </value>
        public BuildModel Build { get; set; }
    }
}
