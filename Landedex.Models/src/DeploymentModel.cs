using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Landedex.Models
{
    /// <summary>
    /// Deployment
    /// </summary>
    public class DeploymentModel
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
        /// The deployed build.
        /// </value>
        public BuildModel Build { get; set; }

        /// <summary>
        /// Gets or sets the environment.
        /// </summary>
        /// <value>
        /// The deployment environment.
        /// </value>
        public DeploymentEnvironmentModel Environment { get; set; }

        /// <summary>
        /// Gets or sets jobs to deploy.
        /// </summary>
        /// <value>
        /// Deployment jobs.
        /// </value>
        public IList<DeploymentJobModel> Jobs { get; set; }

        /// <summary>
        /// Gets or sets the deployment messages.
        /// </summary>
        /// <value>
        /// The messages.
        /// </value>
        public IList<DeploymentMessageModel> Messages { get; set; }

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
        /// Gets the UTC date and time the deployment was created.
        /// </summary>
        /// <value>
        /// The created date and time.
        /// </value>
        public DateTimeOffset Created { get; set; }

        /// <summary>
        /// Gets the UTC date and time the deployment was updated.
        /// </summary>
        /// <value>
        /// The updated date and time.
        /// </value>
        public DateTimeOffset? Updated { get; set; }
    }
}
