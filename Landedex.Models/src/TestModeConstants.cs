namespace Landedex.Models
{
    /// <summary>
    /// Possible test modes
    /// </summary>
    public partial class TestMode
    {
        /// <summary>
        /// Automatic test discovery
        /// </summary>
        public const string Auto = "auto";

        /// <summary>
        /// Use test scripts
        /// </summary>
        public const string Script = "script";

        /// <summary>
        /// Skip tests
        /// </summary>
        public const string None = "none";
    }
}
