using System;

namespace Landedex.Models
{
    /// <summary>
    /// Notification settings base
    /// </summary>
    public abstract partial class NotificationSettings
    {
        /// <summary>
        /// Specifies whether a notification needs to be sent on build success
        /// </summary>
        public bool OnBuildSuccess { get; set; }

        /// <summary>
        /// Specifies whether a notification needs to be sent on build failure
        /// </summary>
        public bool OnBuildFailure { get; set; }

        /// <summary>
        /// Specifies whether a notification needs to be sent when build status changes
        /// </summary>
        public bool OnBuildStatusChanged { get; set; }

        /// <summary>
        /// Does nothing by default. Subclasses with secret fields override it to transform them in
        /// place, as HipChatNotificationSettings does.
        /// </summary>
        public virtual void Encode(Func<string, string> encoder)
        {
        }
    
        /// <summary>
        /// Counterpart of Encode; also does nothing unless overridden.
        /// </summary>
        public virtual void Decode(Func<string, string> decoder)
        {
        }
    }
}
