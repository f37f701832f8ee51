/*
 * Exclude and include strings. BuildConfigurationModel leaves its TestAssembliesMode null by
 * default.
 */
namespace Landedex.BuildAgent.Models
{
    public class TestAssembliesMode
    {
        public const string Exclude = "exclude";
        public const string Include = "include";
    }
}
