namespace Landedex.Models
{
    /// <summary>
    /// Contains scheduling status of build worker
    /// </summary>
    public partial class BuildJobSchedulingStatus
    {
        /// <summary>
        /// Cloud or group name
        /// </summary>
        public string CloudOrGroupName { get; set; }
    
        /// <summary>
        /// Count of attempts to get build worker ready.
        /// </summary>
        public int AvailabilityAttemptsCount { get; set; }
    
        /// <summary>
        /// Count of failed attempts to start build job
        /// </summary>
        public int FailuresCount { get; set; }

        /// <summary>
        /// Both counters start at 0 and CloudOrGroupName starts null. Nothing here resets or caps
        /// the counters.
        /// </summary>
        public BuildJobSchedulingStatus() {}
    }
}
