/*
 * Has the same identifiers as EnvironmentDeploymentAddedEventArgs, but carries the project-side
 * deployment model.
 */
namespace Landedex.Models
{
    public class ProjectDeploymentAddedEventArgs
    {
        public int ProjectId { get; set; }
        public int EnvironmentId { get; set; }
        public ProjectDeploymentModel Deployment { get; set; }
    }
}
