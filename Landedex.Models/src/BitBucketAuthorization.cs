/*
 * Stored Bitbucket credentials covering several authentication styles: username and password,
 * OAuth tokens with a refresh token and an integer expiry, and a timestamp.
 */
using System;

namespace Landedex.Models
{
    public class BitBucketAuthorization
    {
        public string AuthMethod { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string OAuthRequestTokenSecret { get; set; }
        public string OAuthToken { get; set; }
        public string OAuthRefreshToken { get; set; }
        public int OAuthTokenExpiresIn { get; set; }
        public string OAuthTokenSecret { get; set; }

        public DateTimeOffset Timestamp { get; set; }
    }
}
