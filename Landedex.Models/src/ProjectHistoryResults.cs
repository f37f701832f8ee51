using System.Collections.Generic;

namespace Landedex.Models
{
    /// <summary>
    /// Builds history.
    /// </summary>
    public class ProjectHistoryResults
    {
        /// <summary>
        /// Gets or sets the project.
        /// </summary>
        /// <value>
        /// The project.
        /// </value>
        public ProjectModel Project { get; set; }

        /// <summary>
        /// Gets or sets the builds.
        /// </summary>
        /// <value>
        /// The builds.
        /// </value>
        public IList<BuildModel> Builds { get; set; }
    }
}
