/*
 * Exclude and include strings. BuildConfigurationModel leaves its TestCategoriesMode null by
 * default.
 */
namespace Landedex.BuildAgent.Models
{
    public class TestCategoriesMode
    {
        public const string Exclude = "exclude";
        public const string Include = "include";
    }
}
