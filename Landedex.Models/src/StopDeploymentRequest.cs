namespace Landedex.Models
{
    /// <summary>
    /// Stop deployment request.
    /// </summary>
    public class StopDeploymentRequest
    {
        /// <summary>
        /// Gets or sets the deployment identifier.
        /// </summary>
        /// <value>
        /// The deployment identifier.
        /// </value>
        public int DeploymentId { get; set; }
    }
}
