using System;

namespace Landedex.Models
{
    /// <summary>
    /// Project deployment.
    /// </summary>
    public class ProjectDeploymentModel
    {
        /// <summary>
        /// Gets or sets the deployment identifier.
        /// </summary>
        /// <value>
        /// The deployment identifier.
        /// </value>
        public int DeploymentId { get; set; }

        /// <summary>
        /// Gets or sets the build.
        /// </summary>
        /// <value>
        /// The deployed build version.
        /// </value>
        public BuildModel Build { get; set; }

        /// <summary>
        /// Gets or sets the environment.
        /// </summary>
        /// <value>
        /// The deployment environment.
        /// </value>
        public EnvironmentModel Environment { get; set; }

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        /// <value>
        /// The status.
        /// </value>
        public string Status { get; set; }

        /// <summary>
        /// Gets the UTC date and time the deployment was started.
        /// </summary>
        /// <value>
        /// The started date and time.
        /// </value>
        public DateTimeOffset? Started { get; set; }

        /// <summary>
        /// Gets the UTC date and time the deployment was finished.
        /// </summary>
        /// <value>
        /// The finished date and time.
        /// </value>
        public DateTimeOffset? Finished { get; set; }

        /// <summary>
        /// Build
        /// </summary>
        public class BuildModel
        {
            /// <summary>
            /// Gets or sets the build identifier.
            /// </summary>
            /// <value>
            /// The build identifier.
            /// </value>
            public int BuildId { get; set; }

            /// <summary>
            /// Gets or sets the build version.
            /// </summary>
            /// <value>
            /// The version.
            /// </value>
            public string Version { get; set; }

            /// <summary>
            /// Gets or sets the commit message.
            /// </summary>
            /// <value>
            /// The commit message.
            /// </value>
            public string Message { get; set; }

            /// <summary>
            /// Gets or sets the commit branch.
            /// </summary>
            /// <value>
            /// The branch.
            /// </value>
            public string Branch { get; set; }
        }

        /// <summary>
        /// Environment
        /// </summary>
        public class EnvironmentModel
        {
            /// <summary>
            /// Gets or sets the deployment environment identifier.
            /// </summary>
            /// <value>
            /// The deployment environment identifier.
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
            /// Gets or sets the provider.
            /// </summary>
            /// <value>
            /// The provider.
            /// </value>
            public string Provider { get; set; }
        }
    }
}
