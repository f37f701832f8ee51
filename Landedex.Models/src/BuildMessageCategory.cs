/*
 * Lowercase string constants for message categories: information, warning and error.
 */
namespace Landedex.Models
{
    public class BuildMessageCategory
    {
        public const string Information = "information";
        public const string Warning = "warning";
        public const string Error = "error";
    }
}
