namespace Landedex.Models
{
    /// <summary>
    /// Deployment results.
    /// </summary>
    public class DeploymentModelResults
    {
        /// <summary>
        /// Gets or sets the project.
        /// </summary>
        /// <value>
        /// The project.
        /// </value>
        public ProjectModel Project { get; set; }

        /// <summary>
        /// Gets or sets the deployment.
        /// </summary>
        /// <value>
        /// The deployment.
        /// </value>
        public DeploymentModel Deployment { get; set; }
    }
}
