/*
 * Job request sent to a host agent.
 */
namespace Landedex.Models
{
    public class HostAgentJobRequest
    {
        public string WorkerId { get; set; }
        public string JobId { get; set; }
        public string JobName { get; set; }
        public int JobTimeout { get; set; }
        public string ImageName { get; set; }
        public string WorkerConfig { get; set; }
        /// <summary>
        /// The three limits below are int megabyte counts, whereas HostAgentJobQuotas holds the
        /// same kinds of limit as long byte counts.
        /// </summary>
        public int MaxDiskSizeMb { get; set; }
        public int MaxIncomingTrafficMb { get; set; }
        public int MaxOutgoingTrafficMb { get; set; }
    }
}
