/*
 * Input to the build cloud wizard: the cloud type, operating system and two custom script texts.
 */
using System.ComponentModel.DataAnnotations;

namespace Landedex.Models
{
    public class AddBuildCloudWizardRequest 
    {
        /// <summary>
        /// CloudType itself is not marked Required, so only its inner Value carries that check.
        /// </summary>
        public AddBuildCloudWizardRequestCloudType CloudType { get; set; }
        public string OperatingSystem { get; set; }
        public string BuildImageCustomScript { get; set; }
        public string BuildImageCustomScriptAfterReboot { get; set; }
    }
    
    public class AddBuildCloudWizardRequestCloudType
    {
        [Required]
        public string Value { get; set; }
    }
}
