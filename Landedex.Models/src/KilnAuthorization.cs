/*
 * Stored Kiln site name and access token, together with a timestamp.
 */
using System;

namespace Landedex.Models
{
    public class KilnAuthorization
    {
        public string SiteName { get; set; }
        public string AccessToken { get; set; }
        public DateTimeOffset Timestamp { get; set; }
    }
}
