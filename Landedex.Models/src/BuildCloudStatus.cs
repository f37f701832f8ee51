namespace Landedex.Models
{
    /// <summary>
    /// All possible statuses of build clouds
    /// </summary>
    public partial class BuildCloudStatus
    {
        /// <summary>
        /// Build cloud is active and functioning properly
        /// </summary>
        public const string Active = "Active";

        /// <summary>
        /// Build cloud is disabled
        /// </summary>
        public const string Disabled = "Disabled";

        /// <summary>
        /// Build cloud host agent is not communicating
        /// </summary>
        public const string Offline = "Offline";
    
        /// <summary>
        /// The host agent is malfunctioning.
        /// </summary>
        public const string Failing = "Failing";
    }
}
