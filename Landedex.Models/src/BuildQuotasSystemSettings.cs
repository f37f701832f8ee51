/*
 * Holds per-build disk and traffic limits in megabytes, a flag for terminating exceeding builds,
 * and an incident threshold.
 */
namespace Landedex.Models
{
    public class BuildQuotasSystemSettings
    {
        public int? MaxDiskSizeMb { get; set; }
        public int? MaxIncomingTrafficMb { get; set; }
        public int? MaxOutgoingTrafficMb { get; set; }
        public bool TerminateExceedingBuilds { get; set; }
        public int? BlockFreeAccountAfterIncidentsNumber { get; set; }
    }
}
