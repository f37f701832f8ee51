/*
 * Converts and formats times between UTC and named time zones, and lists the zones that can be
 * chosen. The zone list comes from a JSON resource embedded in the assembly and is read once, on
 * first use, through a lazy value. ConvertFromUtc, ParseToUtc and GetTimeZones all draw on that
 * list, with the first two going through FindZoneById.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Landedex.Services
{
    public class TimeZoneService : ITimeZoneService
    {
        private readonly Lazy<TimeZoneInfo[]> _timeZones;
        private TimeZoneInfo[] TimeZones => _timeZones.Value;

        public const string DEFAULT_TIMEZONE_ID = "UTC";
        /// <summary>
        /// H and m accept one or two digits, so "7:5" and "07:05" both parse, while the output
        /// format pads both to two digits.
        /// </summary>
        public const string DATETIME_PARSE_FORMAT = "yyyy-MM-dd H:m";
        public const string DATETIME_OUTPUT_FORMAT = "yyyy-MM-dd HH:mm";

        public TimeZoneService()
        {
            // Initialize lezy time zones
            _timeZones = new Lazy<TimeZoneInfo[]>(() =>
            {
                // Lazy's default mode is thread-safe, so concurrent first callers wait on a single
                // read of the resource.
                using (var streamReader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Landedex.Resources.TimeZones.json")))
                {
                    return JsonUtility.Deserialize<TimeZoneInfo[]>(streamReader.ReadToEnd());
                }
            });
        }

        public DateTime ConvertFromUtc(string timeZoneId, DateTime dt)
        {
            var targetZoneInfo = FindZoneById(timeZoneId);
            return TimeZoneInfo.ConvertTimeFromUtc(dt, targetZoneInfo);
        }

        public DateTime ParseToUtc(string timeZoneId, string localDateTime)
        {
            DateTime localTime;
            // The parsed value has unspecified kind, so ConvertTimeToUtc reads it as a wall-clock
            // time in the source zone.
            var success = DateTime.TryParseExact(localDateTime, DATETIME_PARSE_FORMAT, null, System.Globalization.DateTimeStyles.None, out localTime);
            if (!success)
            {
                throw new ArgumentOutOfRangeException(nameof(localDateTime), $"Date/time must be in format '{DATETIME_PARSE_FORMAT}'.");
            }

            var sourceZoneInfo = FindZoneById(timeZoneId);
            return TimeZoneInfo.ConvertTimeToUtc(localTime, sourceZoneInfo);
        }

        public string FormatFromUtc(string timeZoneId, DateTime dt)
        {
            // Looks the id up among the operating system's zones rather than the embedded list,
            // and applies no UTC default for an empty id.
            var targetZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            return TimeZoneInfo.ConvertTimeFromUtc(dt, targetZoneInfo).ToString(DATETIME_OUTPUT_FORMAT);
        }

        public IEnumerable<Models.TimeZoneModel> GetTimeZones()
        {
            return TimeZones
                .Select(tz => new Models.TimeZoneModel
                {
                    Id = tz.Id,
                    DisplayName = tz.DisplayName
                });
        }

        private TimeZoneInfo FindZoneById(string timeZoneId)
        {
            // A null or empty id falls back to UTC. The match ignores case, and Single throws if
            // no zone or more than one zone matches.
            var tzid = string.IsNullOrEmpty(timeZoneId) ? DEFAULT_TIMEZONE_ID : timeZoneId;
            return TimeZones
                .Single(z => z.Id.Equals(tzid, StringComparison.OrdinalIgnoreCase));
        }
    }
}
