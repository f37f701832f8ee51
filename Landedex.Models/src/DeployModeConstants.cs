namespace Landedex.Models
{
    /// <summary>
    /// Possible deploy modes
    /// </summary>
    public partial class DeployMode
    {
        /// <summary>
        /// Use deployment providers
        /// </summary>
        public const string Providers = "providers";

        /// <summary>
        /// Use build scripts for deploy
        /// </summary>
        public const string Script = "script";

        /// <summary>
        /// No deployment
        /// </summary>
        public const string None = "none";
    }
}
