/*
 * Campfire notification settings whose auth token can be run through an encoder or decoder before
 * storage or use.
 */
using System;

namespace Landedex.BuildAgent.Models
{
    public class CampfireNotificationSettings : NotificationSettings
    {
        public string Account { get; set; }
        public SecurableValue AuthToken { get; set; }
        public string Room { get; set; }
        public string Template { get; set; }

        /// <summary>
        /// Changes the value only when the token is flagged encrypted; AuthToken must be non-null
        /// here, because it is read without a null check.
        /// </summary>
        public override void Encode(Func<string, string> encoder)
        {
            if (AuthToken.IsEncrypted)
            {
                AuthToken.Value = encoder(AuthToken.Value);
            }
        }

        /// <summary>
        /// Mirrors Encode: plain tokens pass through unchanged, and a null AuthToken throws.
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
