namespace Landedex.Services
{
    /// <summary>
    /// Names of operations queued to the build manager; the string value is the wire name, so
    /// changing it strands messages already queued.
    /// </summary>
    public class BuildManagerOperation
    {
        /// <remarks>
        /// Args:
        /// scheduledBuildId
        /// </remarks>
        public const string StartScheduledBuild = "StartScheduledBuild";

        /// <remarks>
        /// Args:
        /// projectId
        /// providerType
        /// serviceName
        ///</remarks>
        public const string CreateBuildAsync = "CreateBuildAsync";

        /// <remarks>
        /// Args:
        /// projectId
        /// providerType
        /// serviceName
        /// </remarks>
        public const string CreateGitLabBuildAsync = "CreateGitLabBuildAsync";

        /// <summary>
        /// Operations without listed Args carry no documented arguments.
        /// </summary>
        public const string DequeueBuildJob = "DequeueBuildJob";

        /// <remarks>
        /// Args:
        /// currentBuildId
        /// </remarks>
        public const string CancellingPullRequestBuilds = "CancellingPullRequestBuilds";

        /// <remarks>
        /// Args:
        /// currentBuildId
        /// </remarks>
        public const string CancellingRollingBuilds = "CancellingRollingBuilds";

        /// <summary>
        /// Cancels a build job that exceeded its allowed run time.
        /// </summary>
        public const string CancelTimeoutBuildJob = "CancelTimeoutBuildJob";

        public const string FinishBuildJobs = "FinishBuildJobs";

        /// <summary>
        /// Starts a cloud worker; DecommissionCloudWorker and SwitchFailingCloudWorker later act on
        /// it by buildJobId.
        /// </summary>
        public const string ProvisionCloudWorker = "ProvisionCloudWorker";

        /// <remarks>
        /// Args:
        /// buildJobId
        /// </remarks>
        public const string DecommissionCloudWorker = "DecommissionCloudWorker";

        /// <remarks>
        /// Args:
        /// buildJobId
        /// </remarks>
        public const string SwitchFailingCloudWorker = "SwitchFailingCloudWorker";

        /// <summary>
        /// Notification operations for builds and deployments are queued separately.
        /// </summary>
        public const string SendBuildNotifications = "SendBuildNotifications";

        public const string SendDeploymentNotifications = "SendDeploymentNotifications";

        public const string PublishNuGetPackage = "PublishNuGetPackage";

        /// <remarks>
        /// Args:
        /// buildJobId
        /// </remarks>
        public const string CleanupLocalProcessBuildResources = "CleanupLocalProcessBuildResources";

        /// <remarks>
        /// Args:
        /// buildJobId
        /// </remarks>
        public const string CleanupLocalDockerBuildResources = "CleanupLocalDockerBuildResources";

        /// <remarks>
        /// Args:
        /// vmName
        /// jobId
        /// attempt
        /// </remarks>
        public const string DeleteAzureVM = "DeleteAzureVM";

        /// <remarks>
        /// Args:
        /// vmName
        /// jobId
        /// attempt
        /// </remarks>
        public const string DeleteGceVM = "DeleteGceVM";

        /// <remarks>
        /// Args:
        /// vmName
        /// attempt
        /// </remarks>
        public const string DeleteAmazonVM = "DeleteAmazonVM";

        /// <remarks>
        /// Args:
        /// deploymentId
        /// </remarks>
        public const string CancelDeploymentInternal = "CancelDeploymentInternal";

        /// <remarks>
        /// Args:
        /// deploymentId
        /// </remarks>
        public const string StartDeploymentJob = "StartDeploymentJob";

        /// <remarks>
        /// Args:
        /// deploymentId
        /// </remarks>
        public const string CancellingDeployment = "CancellingDeployment";

        /// <remarks>
        /// Args:
        /// deploymentId
        /// </remarks>
        public const string CancelDeploymentJob = "CancelDeploymentJob";

        /// <remarks>
        /// Args:
        /// projectId
        /// </remarks>
        public const string DeleteProjectBuildCache = "DeleteProjectBuildCache";

        /// <remarks>
        /// Args:
        /// projectId
        /// </remarks>
        public const string DeleteProject = "DeleteProject";

        /// <remarks>
        /// Args:
        /// environmentId
        /// </remarks>
        public const string DeleteEnvironment = "DeleteEnvironment";
    }
}
