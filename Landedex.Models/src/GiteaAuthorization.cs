/*
 * Same shape as GitLabEnterpriseAuthorization: a server URL, an access token, an SSL-check skip
 * flag and a timestamp.
 */
using System;

namespace Landedex.Models
{
    public class GiteaAuthorization
    {
        public string Url { get; set; }
        public string AccessToken { get; set; }
        public bool SkipSslCheck { get; set; }
        public DateTimeOffset Timestamp { get; set; }
    }
}
