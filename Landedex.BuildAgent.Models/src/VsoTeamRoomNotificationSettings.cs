/*
 * Team room notification settings whose password can be encoded or decoded in place.
 */
using System;

namespace Landedex.BuildAgent.Models
{
    public class VsoTeamRoomNotificationSettings : NotificationSettings
    {
        public string VsoAccount { get; set; }
        public string Username { get; set; }
        public SecurableValue Password { get; set; }
        public string Room { get; set; }
        public string Template { get; set; }

        /// <summary>
        /// Calls the encoder only when the password is flagged encrypted; Password must be
        /// non-null.
        /// </summary>
        public override void Encode(Func<string, string> encoder)
        {
            if (Password.IsEncrypted)
            {
                Password.Value = encoder(Password.Value);
            }
        }

        /// <summary>
        /// Mirrors Encode, using the same IsEncrypted check and the same non-null requirement on
        /// Password.
        /// </summary>
        public override void Decode(Func<string, string> decoder)
        {
            if (Password.IsEncrypted)
            {
                Password.Value = decoder(Password.Value);
            }
        }
    }
}
