namespace Landedex.Models
{
    /// <summary>
    /// Build cloud settings for <see cref="BuildCloudType.Process"/> type
    /// </summary>
    public partial class BuildCloudProcessSettings
    {
    
        /// <summary>
        /// Settings for the process itself; starts null until assigned.
        /// </summary>
        public GeneralSettings General { get; set; }

        public BuildCloudProcessSettings() {}
    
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
            /// Starts process as interactive. Windows only.
            /// </summary>
            public bool StartInteractiveProcess { get; set; }
        
            /// <summary>
            /// Keeps build folder after build completion if set
            /// </summary>
            public bool DoNotDeleteBuildFolderOnFinish { get; set; }

            /// <summary>
            /// Both flags default to false: the process does not start interactive, and the build
            /// folder is not kept after finish.
            /// </summary>
            public GeneralSettings() {}
        }
    }
}
