namespace Landedex.Models
{
    /// <summary>
    /// Possible branches modes
    /// </summary>
    public partial class BranchesMode
    {
        /// <summary>
        /// Exclude branch mode
        /// </summary>
        public const string Exclude = "exclude";

        /// <summary>
        /// Include branch mode
        /// </summary>
        public const string Include = "include";
    }
}
