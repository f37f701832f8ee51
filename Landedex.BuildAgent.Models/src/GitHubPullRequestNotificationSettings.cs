/*
 * GitHub pull-request notification settings whose auth token can be encoded or decoded in place.
 * Unlike the other notification settings shown here, both methods tolerate a null token.
 */
using System;

namespace Landedex.BuildAgent.Models
{
    public class GitHubPullRequestNotificationSettings : NotificationSettings
    {
        public SecurableValue AuthToken { get; set; }
        public string Template { get; set; }

        public override void Encode(Func<string, string> encoder)
        {
            // Skips a null token, an unencrypted token and an empty value, so the encoder is never
            // called with an empty string.
            if (AuthToken != null && AuthToken.IsEncrypted && !string.IsNullOrEmpty(AuthToken.Value))
            {
                AuthToken.Value = encoder(AuthToken.Value);
            }
        }

        public override void Decode(Func<string, string> decoder)
        {
            // Does not check for an empty value, so the decoder may receive null or an empty
            // string.
            if (AuthToken != null && AuthToken.IsEncrypted)
            {
                AuthToken.Value = decoder(AuthToken.Value);
            }
        }
    }
}
