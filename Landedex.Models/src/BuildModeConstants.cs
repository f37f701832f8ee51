namespace Landedex.Models
{
    /// <summary>
    /// Possible build modes
    /// </summary>
    public partial class BuildMode
    {
        /// <summary>
        /// MSBuild build
        /// </summary>
        public const string MSBuild = "msbuild";

        /// <summary>
        /// Use build scripts
        /// </summary>
        public const string Script = "script";

        /// <summary>
        /// No build
        /// </summary>
        public const string None = "none";
    }
}
