namespace Landedex.Models
{
    /// <summary>
    /// Possible test assemblies modes
    /// </summary>
    public partial class TestAssembliesMode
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
