namespace Landedex.Models
{
    /// <summary>
    /// Project access rights.
    /// </summary>
    public class ProjectAccessRights
    {
        /// <summary>
        /// View.
        /// </summary>
        public const string View = "View";
        /// <summary>
        /// Run build.
        /// </summary>
        public const string RunBuild = "RunBuild";
        /// <summary>
        /// Update.
        /// </summary>
        public const string Update = "Update";
        /// <summary>
        /// Delete.
        /// </summary>
        public const string Delete = "Delete";
    }
}
