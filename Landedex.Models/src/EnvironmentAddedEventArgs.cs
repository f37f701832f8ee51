/*
 * Event data carrying the added DeploymentEnvironmentModel in full.
 */
namespace Landedex.Models
{
    public class EnvironmentAddedEventArgs
    {
        public DeploymentEnvironmentModel Environment { get; set; }
    }
}
