namespace Landedex.Models
{
    /// <summary>
    /// Project repository authentication.
    /// </summary>
    public class ProjectRepositoryAuthentication
    {
        /// <summary>
        /// None.
        /// </summary>
        public const string None = "none";

        /// <summary>
        /// Credentials.
        /// </summary>
        public const string Credentials = "credentials";

        /// <summary>
        /// SSH.
        /// </summary>
        public const string SSH = "ssh";
    }
}
