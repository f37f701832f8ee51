/*
 * Job limits are stored as long byte counts, so values above the int range of about 2 GB still
 * fit.
 */
namespace Landedex.Models
{
    public class HostAgentJobQuotas
    {
        public long DiskSizeBytes { get; set; }
        public long IncomingTrafficBytes { get; set; }
        public long OutgoingTrafficBytes { get; set; }
    }
}
