/*
 * Settings for one notification kind with an auth token that may be stored encrypted. Encode and
 * Decode replace the token's value with the result of the given function, but only when its
 * IsEncrypted flag is set; otherwise the value is left unchanged. The order of the calls is up to
 * the caller.
 */
using System;

namespace Landedex.Models {
    public class CampfireNotificationSettings : NotificationSettings {
        public string Account { get; set; }
        public SecurableValue AuthToken { get; set; }
        public string Room { get; set; }
        public string Template { get; set; }

        public override void Encode(Func<string, string> encoder)
        {
            if (AuthToken.IsEncrypted) {
                AuthToken.Value = encoder(AuthToken.Value);
            }
        }

        public override void Decode(Func<string, string> decoder)
        {
            if (AuthToken.IsEncrypted) {
                AuthToken.Value = decoder(AuthToken.Value);
            }
        }
    }
}
