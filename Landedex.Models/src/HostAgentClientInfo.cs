namespace Landedex.Models
{
    /// <summary>
    /// Host agent client info
    /// </summary>
    public partial class HostAgentClientInfo 
    {
        /// <summary>
        /// Build cloud group name that this agent belongs to
        /// </summary>
        public string GroupName { get; set; }

        /// <summary>
        /// Account ID that this agent belongs to
        /// </summary>
        public int AccountId { get; set; }

        /// <summary>
        /// AccountId defaults to 0 and GroupName to null until set.
        /// </summary>
        public HostAgentClientInfo() {}
    }
}
