namespace Landedex.Models
{
    /// <summary>
    /// Job message category.
    /// </summary>
    public class JobMessageCategory
    {
        /// <summary>
        /// Information.
        /// </summary>
        public const string Information = "information";
        /// <summary>
        /// Warning.
        /// </summary>
        public const string Warning = "warning";
        /// <summary>
        /// Error.
        /// </summary>
        public const string Error = "error";
    }
}
