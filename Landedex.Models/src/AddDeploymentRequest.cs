using System.Collections.Generic;

namespace Landedex.Models
{
    /// <summary>
    /// Add deployment request.
    /// </summary>
    public class AddDeploymentRequest
    {
        /// <summary>
        /// Gets or sets the environment identifier.
        /// </summary>
        /// <value>
        /// The environment identifier.
        /// </value>
        public int? EnvironmentId { get; set; }

        /// <summary>
        /// Gets or sets the name of the environment.
        /// </summary>
        /// <value>
        /// The name of the environment.
        /// </value>
        public string EnvironmentName { get; set; }

        /// <summary>
        /// Gets or sets the build identifier.
        /// </summary>
        /// <value>
        /// The build identifier.
        /// </value>
        public int? BuildId { get; set; }

        /// <summary>
        /// Gets or sets the name of the account.
        /// </summary>
        /// <value>
        /// The name of the account.
        /// </value>
        public string AccountName { get; set; }

        /// <summary>
        /// Gets or sets the slug of the project.
        /// </summary>
        /// <value>
        /// The slug of the project.
        /// </value>
        public string ProjectSlug { get; set; }

        /// <summary>
        /// Gets or sets the build version.
        /// </summary>
        /// <value>
        /// The version.
        /// </value>
        public string BuildVersion { get; set; }

        /// <summary>
        /// Gets or sets the job identifier to deploy.
        /// </summary>
        /// <value>
        /// The job identifier.
        /// </value>
        public string BuildJobId { get; set; }

        /// <summary>
        /// Gets the environment variables.
        /// </summary>
        /// <value>
        /// The environment variables.
        /// </value>
        public Dictionary<string, string> EnvironmentVariables = new Dictionary<string, string>();
    }
}
