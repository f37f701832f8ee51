/*
 * Event payload for a deployment seen from the environment side, with project and environment
 * identifiers attached.
 */
namespace Landedex.Models
{
    public class EnvironmentDeploymentAddedEventArgs
    {
        public int ProjectId { get; set; }
        public int EnvironmentId { get; set; }
        public EnvironmentDeploymentModel Deployment { get; set; }
    }
}
