/*
 * Each constant's value is its own name, so stored categories read as plain words.
 */
namespace Landedex.Models
{
    /// <summary>
    /// Values of EventLogRecord.Category.
    /// </summary>
    public static class EventLogCategory
    {
        public const string Information = "Information";
        public const string Warning = "Warning";
        public const string Error = "Error";
    }
}
