/*
 * Holds an installation access token together with its expiry time.
 */
using System;

namespace Landedex.Models
{
    public class GitHubAppInstallationToken
    {
        public string Token { get; set; }
        public DateTimeOffset Expires { get; set; }
    }
}
