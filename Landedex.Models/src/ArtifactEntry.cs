namespace Landedex.Models
{
    /// <summary>
    /// Artifact settings
    /// </summary>
    public partial class ArtifactEntry
    {
        /// <summary>
        /// Specifies path of the artifact relative to the build folder or absolute path.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Specifies artifact name that will be displayed in UI. If it is not specified then name of the file is used.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Optional. Specifies artifact type that controls icon in UI (could be zip, nupkg, exe, install, etc.). If the type is not specified then it is derived from the file name.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Path, Name and Type all start null, so an entry that sets only Path falls back to the
        /// file-name defaults described above.
        /// </summary>
        public ArtifactEntry() {}
    }
}
