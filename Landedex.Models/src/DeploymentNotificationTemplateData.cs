using System;
using System.Collections.Generic;

namespace Landedex.Models
{
    /// <summary>
    /// Notification template data.
    /// </summary>
    public class DeploymentNotificationTemplateData
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeploymentNotificationTemplateData"/> class.
        /// </summary>
        public DeploymentNotificationTemplateData()
        {
            // Jobs starts as an empty list so template code can enumerate it without a null check;
            // Messages, Build, Environment and BuildJob get no default and stay null until set.
            Jobs = new List<DeploymentJobNotificationTemplateData>();
        }

        /// <summary>
        /// Gets the deployment identifier.
        /// </summary>
        /// <value>
        /// The deployment identifier.
        /// </value>
        public int DeploymentId { get; set; }

        /// <summary>
        /// Determines whether the deployment is passed.
        /// </summary>
        /// <value>
        /// <c>true</c> if passed; otherwise, <c>false</c>.
        /// </value>
        public bool Passed { get; set; }

        /// <summary>
        /// Determines whether the deployment is failed.
        /// </summary>
        /// <value>
        /// <c>true</c> if failed; otherwise, <c>false</c>.
        /// </value>
        public bool Failed { get; set; }

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        /// <value>
        /// The status.
        /// </value>
        public string Status { get; set; }

        /// <summary>
        /// Gets or sets the deployment started date and time.
        /// </summary>
        /// <value>
        /// The started date and time.
        /// </value>
        public string Started { get; set; }

        /// <summary>
        /// Gets or sets the deployment finished date and time.
        /// </summary>
        /// <value>
        /// The finished date and time.
        /// </value>
        public string Finished { get; set; }

        /// <summary>
        /// Gets or sets the deployment duration.
        /// </summary>
        /// <value>
        /// The duration.
        /// </value>
        public string Duration { get; set; }

        /// <summary>
        /// Gets or sets the deployment URL.
        /// </summary>
        /// <value>
        /// The URL.
        /// </value>
        public string DeploymentUrl { get; set; }

        /// <summary>
        /// Gets or sets the notification settings URL.
        /// </summary>
        /// <value>
        /// The notification settings URL.
        /// </value>
        public string NotificationSettingsUrl { get; set; }

        /// <summary>
        /// Gets or sets the build.
        /// </summary>
        /// <value>
        /// The project build.
        /// </value>
        public BuildNotificationTemplateData Build { get; set; }

        /// <summary>
        /// Gets or sets the deployment environment.
        /// </summary>
        /// <value>
        /// The environment.
        /// </value>
        public EnvironmentNotificationTemplateData Environment { get; set; }

        /// <summary>
        /// Gets or sets the deployment messages.
        /// </summary>
        /// <value>
        /// The messages.
        /// </value>
        public IList<DeploymentMessageModel> Messages { get; set; }

        /// <summary>
        /// Gets or sets the deployment jobs.
        /// </summary>
        /// <value>
        /// The jobs.
        /// </value>
        public IList<DeploymentJobNotificationTemplateData> Jobs { get; set; }

        /// <summary>
        /// Gets or sets the build job.
        /// </summary>
        /// <value>
        /// The build job.
        /// </value>
        public BuildJobNotificationTemplateData BuildJob { get; set; }
    }
}
