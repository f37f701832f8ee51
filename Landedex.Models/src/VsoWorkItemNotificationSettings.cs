/*
 * Settings for a work item notification with a password that may be stored encrypted. Encode and
 * Decode replace the password's value with the result of the given function, but only when its
 * IsEncrypted flag is set; otherwise the value is left unchanged.
 */
using System;

namespace Landedex.Models {
    public class VsoWorkItemNotificationSettings : NotificationSettings {
        public string VsoAccount { get; set; }
        public string Username { get; set; }
        public SecurableValue Password { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }

        public override void Encode(Func<string, string> encoder)
        {
            if (Password.IsEncrypted) {
                Password.Value = encoder(Password.Value);
            }
        }

        public override void Decode(Func<string, string> decoder)
        {
            if (Password.IsEncrypted) {
                Password.Value = decoder(Password.Value);
            }
        }
    }
}
