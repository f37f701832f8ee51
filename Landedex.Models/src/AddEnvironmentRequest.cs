using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    /// <summary>
    /// Add deployment environment request.
    /// </summary>
    public class AddEnvironmentRequest
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        [Required]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the provider.
        /// </summary>
        /// <value>
        /// The provider.
        /// </value>
        [Required]
        public string Provider { get; set; }

        /// <summary>
        /// Gets or sets the settings.
        /// </summary>
        /// <value>
        /// The settings.
        /// </value>
        public DeploymentEnvironmentSettingsModel Settings { get; set; }
    }
}
