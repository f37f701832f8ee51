/*
 * Event data carrying only the deleted deployment environment's id, not the full model.
 */
namespace Landedex.Models
{
    public class EnvironmentDeletedEventArgs
    {
        public int DeploymentEnvironmentId { get; set; }
    }
}
