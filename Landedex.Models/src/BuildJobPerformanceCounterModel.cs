/*
 * Resource usage figures for one job: network, CPU, memory and disk, as totals, averages and
 * peaks.
 */
namespace Landedex.Models;

public class BuildJobPerformanceCounterModel
{
    /// <summary>
    /// Byte totals are long because int tops out at 2,147,483,647, about 2 GiB, which a job can
    /// pass.
    /// </summary>
    public long NetworkSentBytesTotal { get; set; }
    public long NetworkReceivedBytesTotal { get; set; }

    /// <summary>
    /// Per-second averages and peaks are int, so each is capped at int.MaxValue.
    /// </summary>
    public int NetworkSentBytesSecAvg { get; set; }
    public int NetworkSentBytesSecMax { get; set; }

    public int NetworkReceivedBytesSecAvg { get; set; }
    public int NetworkReceivedBytesSecMax { get; set; }

    public int CpuGuestRuntimeAvg { get; set; }

    public int MemoryGuestVisibleMbytesAvg { get; set; }
    public int MemoryGuestVisibleMbytesMax { get; set; }

    public int MemoryPressureAvg { get; set; }
    public int MemoryPressureMax { get; set; }

    /// <summary>
    /// Disk totals are long for the same reason as the network totals.
    /// </summary>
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
