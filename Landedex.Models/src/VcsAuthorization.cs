/*
 * Describes one source-control authorization: method, endpoint, client and account identities, a
 * timestamp, and the granted scopes list.
 */
using System;
using System.Collections.Generic;

namespace Landedex.Models
{
    public class VcsAuthorization
    {
        public bool Enabled { get; set; }
        public string AuthMethod { get; set; }
        public string Url { get; set; }
        public string ClientId { get; set; }
        public string AccountName { get; set; }
        public string UserName { get; set; }
        public DateTimeOffset Timestamp { get; set; }
        public IList<string> Scopes { get; set; }
    }
}
