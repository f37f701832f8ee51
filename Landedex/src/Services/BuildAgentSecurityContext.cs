/*
 * Carries a worker id and job id as settable properties.
 */
using Landedex.Models;

namespace Landedex.Services
{
    public class BuildAgentSecurityContext : IBuildAgentSecurityContext
    {
        public string WorkerId { get; set; }
        public string JobId { get; set; }
    }
}
