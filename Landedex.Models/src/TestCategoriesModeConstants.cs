namespace Landedex.Models
{
    /// <summary>
    /// Possible test categories modes
    /// </summary>
    public partial class TestCategoriesMode
    {
        /// <summary>
        /// Exclude
        /// </summary>
        public const string Exclude = "exclude";

        /// <summary>
        /// Include
        /// </summary>
        public const string Include = "include";
    }
}
