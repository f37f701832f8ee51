using System.Collections.Generic;

namespace Landedex.Models
{
    /// <summary>
    /// Project deployments list response.
    /// </summary>
    public class ProjectDeploymentsResults
    {
        /// <summary>
        /// Gets or sets the project.
        /// </summary>
        /// <value>
        /// The project.
        /// </value>
        public ProjectModel Project { get; set; }

        /// <summary>
        /// Gets or sets the deployments.
        /// </summary>
        /// <value>
        /// The deployments.
        /// </value>
        public IList<ProjectDeploymentModel> Deployments { get; set; }
    }
}
