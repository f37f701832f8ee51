/*
 * Settings for one notification kind with an auth token converted in place. Encode runs the
 * encoder only for a non-null, encrypted, non-empty token; Decode runs the decoder for any
 * non-null encrypted token, even an empty one. With a null token, both calls do nothing.
 */
using System;

namespace Landedex.Models {
    public class GitHubPullRequestNotificationSettings : NotificationSettings {
        public SecurableValue AuthToken { get; set; }
        public string Template { get; set; }

        public override void Encode(Func<string, string> encoder)
        {
            if (AuthToken != null && AuthToken.IsEncrypted && !string.IsNullOrEmpty(AuthToken.Value))
            {
                AuthToken.Value = encoder(AuthToken.Value);
            }
        }

        public override void Decode(Func<string, string> decoder)
        {
            if (AuthToken != null && AuthToken.IsEncrypted)
            {
                AuthToken.Value = decoder(AuthToken.Value);
            }
        }
    }
}
