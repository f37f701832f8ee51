using System;

namespace Landedex.Models
{
    /// <summary>
    /// HipChat notification settings
    /// </summary>
    public partial class HipChatNotificationSettings : NotificationSettings
    {
        /// <summary>
        /// Authentication token
        /// </summary>
        public SecurableValue AuthToken { get; set; }
    
        /// <summary>
        /// Sender name
        /// </summary>
        public string From { get; set; }
    
        /// <summary>
        /// Room to send notification
        /// </summary>
        public string Room { get; set; }
    
        /// <summary>
        /// Message template
        /// </summary>
        public string Template { get; set; }
    
        /// <summary>
        /// Server URL to connect
        /// </summary>
        public string ServerUrl { get; set; }

        /// <summary>
        /// Rewrites AuthToken in place only when it is flagged encrypted, so plain tokens pass
        /// through unchanged. AuthToken must be set first, or this throws NullReferenceException.
        /// </summary>
        public override void Encode(Func<string, string> encoder)
        {
            if (AuthToken.IsEncrypted)
            {
                AuthToken.Value = encoder(AuthToken.Value);
            }
        }
    
        /// <summary>
        /// Counterpart of Encode: under the same IsEncrypted condition, it applies the decoder to
        /// the token.
        /// </summary>
        public override void Decode(Func<string, string> decoder)
        {
            if (AuthToken.IsEncrypted)
            {
                AuthToken.Value = decoder(AuthToken.Value);
            }
        }
    }
}
