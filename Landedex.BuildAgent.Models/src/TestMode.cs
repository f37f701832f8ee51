/*
 * Lowercase test mode strings. BuildConfigurationModel uses "auto" as its default.
 */
namespace Landedex.BuildAgent.Models
{
    public class TestMode
    {
        public const string Auto = "auto";
        public const string Script = "script";
        public const string None = "none";
    }
}
