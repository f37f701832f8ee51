using System.Collections.Generic;

namespace Landedex.Models
{
    /// <summary>
    /// Build cloud settings for <see cref="BuildCloudType.Parallels"/> type
    /// </summary>
    public partial class BuildCloudParallelsSettings
    {
        /// <summary>
        /// VM provisioning settings
        /// </summary>
        public ProvisioningSettings Provisioning { get; set; }
    
        /// <summary>
        /// Settings for images to use for worker VMs.
        /// </summary>
        public ImageSettings Images { get; set; }
        
        /// <summary>
        /// Provisioning and Images both start null. Only ImageSettings.List is created up front.
        /// </summary>
        public BuildCloudParallelsSettings() {}
        
        /// <summary>
        /// Settings for VM provisioning
        /// </summary>
        public partial class ProvisioningSettings
        {
            /// <summary>
            /// Max count of idle worker VMs to store.
            /// The agent will provision VMs until that number of idle VMs is reached.
            /// </summary>
            public int? PreheatedVMs { get; set; }

            /// <summary>
            /// PreheatedVMs is nullable, so an unset value stays distinct from an explicit 0 idle
            /// VMs.
            /// </summary>
            public ProvisioningSettings() {}
        }
    
        /// <summary>
        /// Settings for images
        /// </summary>
        public partial class ImageSettings
        {
            /// <summary>
            /// List of image definitions
            /// </summary>
            public List<Image> List { get; set; } = new List<Image>();

            /// <summary>
            /// The property initializer creates List as an empty list, so images can be added
            /// without a null check unless a caller assigns null.
            /// </summary>
            public ImageSettings() {}
        }
    
        /// <summary>
        /// Parallels VM image definition
        /// </summary>
        public partial class Image
        {
            /// <summary>
            /// Indicates whether this image is the default one
            /// </summary>
            public bool IsDefault { get; set; }
        
            /// <summary>
            /// Image name
            /// </summary>
            public string Name { get; set; }
        
            /// <summary>
            /// Name of template virtual machine
            /// </summary>
            public string TemplateVmName { get; set; }
        
            /// <summary>
            /// OS type. Possible values: Windows, Linux, MacOS
            /// </summary>
            public string OsType { get; set; }

            /// <summary>
            /// IsDefault starts false. Nothing in this class limits how many images in one list are
            /// marked default.
            /// </summary>
            public Image() {}
        }
    }
}
