using System.Collections.Generic;

namespace Landedex.Models
{
    /// <summary>
    /// Environment update request.
    /// </summary>
    public class UpdateEnvironmentRequest
    {
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>
        /// The identifier.
        /// </value>
        public int DeploymentEnvironmentId { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the environment access key.
        /// </summary>
        /// <value>
        /// The environment access key. Specify <c>-</c> to delete the key.
        /// </value>
        public string EnvironmentAccessKey { get; set; }

        /// <summary>
        /// Gets or sets the settings.
        /// </summary>
        /// <value>
        /// The settings.
        /// </value>
        public DeploymentEnvironmentSettingsModel Settings { get; set; }

        /// <summary>
        /// Gets or sets the security descriptor.
        /// </summary>
        /// <value>
        /// The security descriptor.
        /// </value>
        public SecurityDescriptorModel SecurityDescriptor { get; set; }

        /// <summary>
        /// Gets or sets the tags.
        /// </summary>
        /// <value>
        /// The tags, comma separated
        /// </value>
        public string Tags { get; set; }

        /// <summary>
        /// Gets or sets the projects mode.
        /// </summary>
        /// <value>
        /// The projects mode.
        /// </value>
        public int ProjectsMode { get; set; }

        /// <summary>
        /// Gets or sets the projects.
        /// </summary>
        /// <value>
        /// The projects.
        /// </value>
        public List<DeploymentEnvironmentProjectModel> Projects { get; set; }
    }
}
