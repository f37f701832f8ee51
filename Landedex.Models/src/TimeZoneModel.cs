/*
 * A time zone as an id with its display name.
 */
namespace Landedex.Models
{
    public class TimeZoneModel
    {
        public string Id { get; set; }

        public string DisplayName { get; set; }
    }
}
