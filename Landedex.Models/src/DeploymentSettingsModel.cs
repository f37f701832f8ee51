using System.Collections.Generic;

namespace Landedex.Models
{
    /// <summary>
    /// Deployment settings.
    /// </summary>
    public class DeploymentSettingsModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeploymentSettingsModel"/> class.
        /// </summary>
        public DeploymentSettingsModel()
        {
            // The list starts empty so callers can add variables straight away and an unset value
            // serialises as an empty array.
            EnvironmentVariables = new List<SimpleVariable>();
        }

        /// <summary>
        /// Gets or sets the environment variables.
        /// </summary>
        /// <value>
        /// The environment variables.
        /// </value>
        public IList<SimpleVariable> EnvironmentVariables { get; set; }
    }
}
