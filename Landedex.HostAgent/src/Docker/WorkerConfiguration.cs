/*
 * Defines an empty configuration type that Worker creates and exposes.
 */
namespace Landedex.HostAgent.Docker
{
    public class WorkerConfiguration
    {
        public WorkerConfiguration()
        {
        }
    }
}
