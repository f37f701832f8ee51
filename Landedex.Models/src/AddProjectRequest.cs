using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    /// <summary>
    /// Add project request.
    /// </summary>
    public class AddProjectRequest
    {
        /// <summary>
        /// Gets or sets the repository provider: <c>gitHub</c>, <c>vso</c>, etc.
        /// </summary>
        /// <value>
        /// The repository provider.
        /// </value>
        [Required]
        public string RepositoryProvider { get; set; }

        /// <summary>
        /// Gets or sets the name of repository.
        /// </summary>
        /// <value>
        /// The name of repository.
        /// </value>
        [Required]
        public string RepositoryName { get; set; }

        /// <summary>
        /// Gets or sets the project name.
        /// </summary>
        /// <value>
        /// The name of project.
        /// </value>
        /// <remarks>
        /// By default matches repository name.
        /// </remarks>
        public string ProjectName { get; set; }

        /// <summary>
        /// Gets or sets the repository authentication method: <c>none</c>, <c>credentials</c> or <c>ssh</c>.
        /// </summary>
        /// <value>
        /// The repository authentication method.
        /// </value>
        public string RepositoryAuthentication { get; set; }

        /// <summary>
        /// Gets or sets the repository username.
        /// </summary>
        /// <value>
        /// The repository username.
        /// </value>
        public string RepositoryUsername { get; set; }

        /// <summary>
        /// Gets or sets the repository password.
        /// </summary>
        /// <value>
        /// The repository password.
        /// </value>
        public string RepositoryPassword { get; set; }
    }
}
