using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    /// <summary>
    /// Model to update build cloud on the API level
    /// </summary>
    public partial class UpdateBuildCloudConfigurationRequest
    {
        /// <summary>
        /// Build cloud id
        /// </summary>
        public int BuildCloudId { get; set; }
    
        /// <summary>
        /// Cloud name
        /// </summary>
        [Required]
        public string Name { get; set; }

        /// <summary>
        /// New group name
        /// </summary>
        public string GroupName { get; set; }

        /// <summary>
        /// New group distribution strategy
        /// </summary>
        public string GroupDistributionStrategy { get; set; }

        /// <summary>
        /// New host authorization token
        /// </summary>
        public string HostAuthorizationToken { get; set; }
    
        /// <summary>
        /// New build worker capacity
        /// </summary>
        public int WorkersCapacity { get; set; }

        /// <summary>
        /// New disabled status
        /// </summary>
        public bool Disabled { get; set; }

        /// <summary>
        /// New planned shutdown time
        /// </summary>
        public string PlannedShutdownTimeFormatted { get; set; }

        /// <summary>
        /// New settings
        /// </summary>
        public BuildCloudConfigurationSettings Settings { get; set; }

        /// <summary>
        /// Only Name is Required. BuildCloudId and WorkersCapacity default to 0 and Disabled to
        /// false, so an omitted value arrives as 0 or false rather than as absent.
        /// PlannedShutdownTimeFormatted is a string and is not parsed here.
        /// </summary>
        public UpdateBuildCloudConfigurationRequest() {}
    }
}
