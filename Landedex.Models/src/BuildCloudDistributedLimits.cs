namespace Landedex.Models
{
    /// <summary>
    /// What a probe of one cloud's limits found: whether it can take one more job, and the first
    /// free worker slot number of the cloud's account.
    /// </summary>
    public class BuildCloudDistributedLimits
    {
        public bool HasFreeSpace { get; set; }
        public int FreeWorkerId { get; set; }
    }
}
