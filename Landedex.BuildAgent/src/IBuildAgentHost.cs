/*
 * Contract for a host started with string arguments, then stopped.
 */
namespace Landedex.BuildAgent
{
    public interface IBuildAgentHost
    {
        void Start(string[] args);
        void Stop();
    }
}
