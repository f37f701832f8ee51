/*
 * Holds a settable worker id and job id for a build agent.
 */
namespace Landedex.Services
{
    public interface IBuildAgentSecurityContext
    {
        string WorkerId { get; set; }
        string JobId { get; set; }
    }
}
