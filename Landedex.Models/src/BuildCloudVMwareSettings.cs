using System.Collections.Generic;

namespace Landedex.Models
{
    /// <summary>
    /// Build cloud settings for <see cref="BuildCloudType.VMware"/> type
    /// </summary>
    public partial class BuildCloudVMwareSettings
    {
        /// <summary>
        /// Settings for VM configuration
        /// </summary>
        public VmConfigurationSettings VmConfiguration { get; set; }
    
        /// <summary>
        /// VM provisioning settings
        /// </summary>
        public ProvisioningSettings Provisioning { get; set; }
    
        /// <summary>
        /// Settings for images to use for worker VMs.
        /// </summary>
        public ImageSettings Images { get; set; }
        
        /// <summary>
        /// VmConfiguration, Provisioning and Images all start null. Only ImageSettings.List is
        /// created up front.
        /// </summary>
        public BuildCloudVMwareSettings() {}
    
        /// <summary>
        /// Settings for VM configuration
        /// </summary>
        public partial class VmConfigurationSettings
        {
            /// <summary>
            /// Directory for storing VMs
            /// </summary>
            public string Directory { get; set; }

            /// <summary>
            /// Directory starts null until configured.
            /// </summary>
            public VmConfigurationSettings() {}
        }
    
        /// <summary>
        /// Settings for VM provisioning
        /// </summary>
        public partial class ProvisioningSettings
        {
            /// <summary>
            /// Whether to display the VM UI
            /// </summary>
            public bool DisplayUI { get; set; }
        
            /// <summary>
            /// Max count of idle worker VMs to store.
            /// The agent will provision VMs until that number of idle VMs is reached.
            /// </summary>
            public int? PreheatedVMs { get; set; }

            /// <summary>
            /// DisplayUI defaults to false. PreheatedVMs is nullable, so an unset value stays
            /// distinct from an explicit 0.
            /// </summary>
            public ProvisioningSettings() {}
        }
    
        /// <summary>
        /// Settings for images
        /// </summary>
        public partial class ImageSettings
        {
            /// <summary>
            /// Directory to cache base snapshot
            /// </summary>
            public string Directory { get; set; }
        
            /// <summary>
            /// List of image definitions
            /// </summary>
            public List<Image> List { get; set; } = new List<Image>();

            /// <summary>
            /// List starts as an empty list while Directory starts null, so the two can be set
            /// independently.
            /// </summary>
            public ImageSettings() {}
        }
    
        /// <summary>
        /// VMware VM image definition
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
            /// VMX file full path with snapshot separated by % symbol
            /// </summary>
            public string VmxPathAndSnapshot { get; set; }
        
            /// <summary>
            /// OS type. Possible values: Windows, Linux
            /// </summary>
            public string OsType { get; set; }

            /// <summary>
            /// VmxPathAndSnapshot packs two values into one string: a full .vmx path, then %, then
            /// the snapshot name, for example C:\vms\win.vmx%clean.
            /// </summary>
            public Image() {}
        }
    }
}
