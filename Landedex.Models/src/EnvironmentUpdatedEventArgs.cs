/*
 * Event data carrying the updated DeploymentEnvironmentModel in full.
 */
namespace Landedex.Models
{
    public class EnvironmentUpdatedEventArgs
    {
        public DeploymentEnvironmentModel Environment { get; set; }
    }
}
