/*
 * Request for adding a build cloud: a required Name and CloudType, group and capacity values, and
 * a nested BuildCloudConfigurationSettings holding the strategy and cloud-specific settings.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class AddBuildCloudConfigurationRequest
    {
        [Required]
        public string Name { get; set; }
        [Required]
        public string CloudType { get; set; }
        public string GroupName { get; set; }
        public string GroupDistributionStrategy { get; set; }
        public string HostAuthorizationToken { get; set; }
        /// <summary>
        /// WorkersCapacity is a plain int, so an omitted value reads as 0.
        /// </summary>
        public int WorkersCapacity { get; set; }
        public bool Disabled { get; set; }
        public string PlannedShutdownTimeFormatted { get; set; }
        public BuildCloudConfigurationSettings Settings { get; set; }
    }
}
