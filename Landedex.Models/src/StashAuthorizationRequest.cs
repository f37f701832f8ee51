/*
 * Connection details: a server URL, an auth method string, a username, a password and a timestamp,
 * none of which carries a validation attribute.
 */
using System;

namespace Landedex.Models
{
    public class StashAuthorizationRequest
    {
        public string Url { get; set; }

        public string AuthMethod { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public DateTimeOffset Timestamp { get; set; }
    }
}
