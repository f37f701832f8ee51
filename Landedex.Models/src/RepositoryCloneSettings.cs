namespace Landedex.Models
{
    /// <summary>
    /// Repository cloning settings.
    /// </summary>
    public class RepositoryCloneSettings
    {
        /// <summary>
        /// Gets or sets the SSH clone URL.
        /// </summary>
        /// <value>
        /// The clone URL.
        /// </value>
        public string CloneUrl { get; set; }

        /// <summary>
        /// Gets or sets the HTTPS clone URL for pull requests.
        /// </summary>
        /// <value>
        /// The pull request clone URL.
        /// </value>
        public string PrCloneUrl { get; set; }

        /// <summary>
        /// Gets or sets the username for cloning.
        /// </summary>
        /// <value>
        /// The username for cloning.
        /// </value>
        public string Username { get; set; }

        /// <summary>
        /// Gets or sets the password for cloning.
        /// </summary>
        /// <value>
        /// The password for cloning.
        /// </value>
        public string Password { get; set; }

        /// <summary>
        /// Determines whether SSH is required for cloning.
        /// </summary>
        /// <value>
        ///   <c>true</c> if ssh required; otherwise, <c>false</c>.
        /// </value>
        public bool RequireSsh { get; set; }
    }
}
