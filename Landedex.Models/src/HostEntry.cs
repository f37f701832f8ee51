namespace Landedex.Models
{
    /// <summary>
    /// Host entry specified in build configuration
    /// </summary>
    public partial class HostEntry
    {
        /// <summary>
        /// Hostname
        /// </summary>
        public string Host { get; set; }
    
        /// <summary>
        /// IP
        /// </summary>
        public string IP { get; set; }

        /// <summary>
        /// Host and IP are plain strings. Nothing here checks the IP format.
        /// </summary>
        public HostEntry() {}
    }
}
