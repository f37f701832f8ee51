using System.Collections.Generic;

namespace Landedex.Models
{
    /// <summary>
    /// Project settings.
    /// </summary>
    public class ProjectSettingsResults
    {
        /// <summary>
        /// Gets or sets the project.
        /// </summary>
        /// <value>
        /// The project.
        /// </value>
        public ProjectModel Project { get; set; }

        /// <summary>
        /// Gets or sets the settings.
        /// </summary>
        /// <value>
        /// The settings.
        /// </value>
        public ProjectModel Settings { get; set; }

        /// <summary>
        /// Gets or sets the available images.
        /// </summary>
        /// <value>
        /// The images.
        /// </value>
        public IList<BuildWorkerImageModel> Images { get; set; }

        /// <summary>
        /// Gets or sets the available build clouds.
        /// </summary>
        /// <value>
        /// The build clouds.
        /// </value>
        public IList<BuildCloudModel> BuildClouds { get; set; }

        /// <summary>
        /// Gets or sets the name of default image.
        /// </summary>
        /// <value>
        /// The default image name.
        /// </value>
        public string DefaultImageName { get; set; }

        /// <summary>
        /// Gets or sets the retention policy setting.
        /// </summary>
        /// <value>
        /// The retention policy.
        /// </value>
        public ProjectRetentionPolicyModel RetentionPolicy { get; set; }
    }
}
