namespace Landedex.BuildAgent.Models
{
    /// <summary>
    /// DoNotDeleteBuildFolderOnFinish is a plain bool, so its false default needs no constructor.
    /// </summary>
    public class BuildAgentConfiguration
    {
        public BuildAgentMode Mode { get; set; }

        /// <summary>
        /// Projects build directory
        /// </summary>
        public string ProjectBuildsDirectory { get; set; }

        /// <summary>
        /// Default value is False
        /// </summary>
        public bool DoNotDeleteBuildFolderOnFinish { get; set; }
    }
}
