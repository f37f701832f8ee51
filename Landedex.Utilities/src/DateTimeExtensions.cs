using System;

namespace Landedex
{
    public static class DateTimeExtensions
    {
        private const long MaxUnixSeconds = 253402300799L;

        /// <summary>
        /// UTC time of a Unix timestamp in seconds, or in milliseconds when the value is past the
        /// range of seconds (as Stash's REST API gives its times).
        /// </summary>
        public static DateTime UnixTimestampToDateTime(this long timestamp)
        {
            return Math.Abs(timestamp) > MaxUnixSeconds
                ? DateTimeOffset.FromUnixTimeMilliseconds(timestamp).UtcDateTime
                : DateTimeOffset.FromUnixTimeSeconds(timestamp).UtcDateTime;
        }
    }
}
