/*
 * Notification settings for builds and deployments: four required string choices for success and
 * failure, plus two flags.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class UserAccountSettingsModel
    {
        [Required]
        public string SuccessfulBuildNotification { get; set; }

        [Required]
        public string FailedBuildNotification { get; set; }

        /// <summary>
        /// Not marked Required, since a bool always has a value, false by default.
        /// </summary>
        public bool NotifyWhenBuildStatusChangedOnly { get; set; }

        [Required]
        public string SuccessfulDeploymentNotification { get; set; }

        [Required]
        public string FailedDeploymentNotification { get; set; }

        public bool NotifyWhenDeploymentStatusChangedOnly { get; set; }
    }
}
