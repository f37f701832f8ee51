namespace Landedex.Models
{
    /// <summary>
    /// Build cloud settings for <see cref="BuildCloudType.LocalProcess"/> type
    /// </summary>
    public partial class BuildCloudLocalProcessSettings
    {
        /// <summary>
        /// General settings for the current process
        /// </summary>
        public GeneralSettings General { get; set; }

        /// <summary>
        /// General starts null, so code that reads General.BuildAgentDirectory must handle a
        /// missing section.
        /// </summary>
        public BuildCloudLocalProcessSettings() {}
    
        public partial class GeneralSettings
        {
            /// <summary>
            /// Folder to store build agent assemblies
            /// </summary>
            public string BuildAgentDirectory { get; set; }
        
            /// <summary>
            /// Folder to store build outputs
            /// </summary>
            public string ProjectBuildsDirectory { get; set; }
        
            /// <summary>
            /// Keeps build folder after build completion if set
            /// </summary>
            public bool DoNotDeleteBuildFolderOnFinish { get; set; }

            /// <summary>
            /// DoNotDeleteBuildFolderOnFinish defaults to false, so the build folder is not kept
            /// unless this is set.
            /// </summary>
            public GeneralSettings() {}
        }
    }
}
