/*
 * Holds one set of resource figures for a build job, covering network, CPU, memory and disk
 * totals, averages and peaks. JobId is its key and matches BuildJob.JobId. The Required BuildJob
 * keeps a counter row from being saved without its job.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Entities
{
    public class BuildJobPerformanceCounter
    {
        [Key, StringLength(128)]
        public string JobId { get; set; }

        [Required]
        public virtual BuildJob BuildJob { get; set; }

        /// <summary>
        /// Totals use long because cumulative byte counts soon pass the int limit of 2,147,483,647;
        /// a job that sends 3,000,000,000 bytes would overflow an int. Per-second rates stay int.
        /// </summary>
        public long NetworkSentBytesTotal { get; set; }
        public long NetworkReceivedBytesTotal { get; set; }
        public int NetworkSentBytesSecAvg { get; set; }
        public int NetworkSentBytesSecMax { get; set; }
        public int NetworkReceivedBytesSecAvg { get; set; }
        public int NetworkReceivedBytesSecMax { get; set; }

        /// <summary>
        /// Each figure is stored as already computed, and this class does no averaging.
        /// </summary>
        public int CpuGuestRuntimeAvg { get; set; }

        public int MemoryGuestVisibleMbytesAvg { get; set; }
        public int MemoryGuestVisibleMbytesMax { get; set; }
        public int MemoryPressureAvg { get; set; }
        public int MemoryPressureMax { get; set; }

        public long DiskSizeBytesTotal { get; set; }
        public long DiskWriteBytesTotal { get; set; }
        public long DiskReadBytesTotal { get; set; }
        public int DiskWriteBytesSecAvg { get; set; }
        public int DiskWriteBytesSecMax { get; set; }
        public int DiskReadBytesSecAvg { get; set; }
        public int DiskReadBytesSecMax { get; set; }
        public int DiskWriteIopsAvg { get; set; }
        public int DiskWriteIopsMax { get; set; }
        public int DiskReadIopsAvg { get; set; }
        public int DiskReadIopsMax { get; set; }
    }
}
