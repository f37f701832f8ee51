using System;

namespace Landedex.Models
{
    /// <summary>
    /// Deployment to environment.
    /// </summary>
    public class EnvironmentDeploymentModel
    {
        /// <summary>
        /// Gets or sets the deployment identifier.
        /// </summary>
        /// <value>
        /// The deployment identifier.
        /// </value>
        public int DeploymentId { get; set; }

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
        /// The deployed build version.
        /// </value>
        public BuildModel Build { get; set; }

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
        /// Project
        /// </summary>
        public class ProjectModel
        {
            /// <summary>
            /// Gets or sets the project identifier.
            /// </summary>
            /// <value>
            /// The project identifier.
            /// </value>
            public int ProjectId { get; set; }

            /// <summary>
            /// Gets or sets the name.
            /// </summary>
            /// <value>
            /// The name.
            /// </value>
            public string Name { get; set; }

            /// <summary>
            /// Gets or sets the name of associated account.
            /// </summary>
            /// <value>
            /// The name of account.
            /// </value>
            public string AccountName { get; set; }

            /// <summary>
            /// Gets or sets the project slug.
            /// </summary>
            /// <value>
            /// The project slug.
            /// </value>
            public string Slug { get; set; }
        }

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
    }
}
