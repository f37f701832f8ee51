using Newtonsoft.Json;

namespace Landedex.Models
{
    /// <summary>
    /// Notification settings
    /// </summary>
    public partial class NotificationEntry
    {
        /// <summary>
        /// Name of notification provider
        /// </summary>
        public string Provider { get; set; }
    
        /// <summary>
        /// Specific settings for the notification provider
        /// </summary>
        [JsonProperty(TypeNameHandling = TypeNameHandling.Auto)]
        public NotificationSettings Settings { get; set; }

        /// <summary>
        /// Json.NET writes type names for Settings under TypeNameHandling.Auto, so the concrete
        /// settings subclass survives a round trip.
        /// </summary>
        public NotificationEntry() {}
    }
}
