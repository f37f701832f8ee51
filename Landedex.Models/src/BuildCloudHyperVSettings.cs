/*
 * Hyper-V build cloud settings: VM hardware, networking with either DHCP or static addresses, a
 * count of preheated VMs, and an image folder with its list of VHD images.
 */
using System.Collections.Generic;

namespace Landedex.Models
{
    public class BuildCloudHyperVSettings
    {
        public VmConfigurationSettings VmConfiguration { get; set; }
        public NetworkingSettings Networking { get; set; }
        public ProvisioningSettings Provisioning { get; set; }
        public ImageSettings Images { get; set; }

        public class VmConfigurationSettings
        {
            public int Generation { get; set; }
            public int CpuCores { get; set; }
            public bool NestedVirtualizationEnabled { get; set; }
            public int RamMB { get; set; }
            /// <summary>
            /// RamMB is a required int while MaxRamMB is nullable, so null, unlike 0, records that
            /// no maximum was given.
            /// </summary>
            public int? MaxRamMB { get; set; }
            public string Directory { get; set; }
        }

        public class NetworkingSettings
        {
            public int? VlanNumber { get; set; }
            public string VirtualSwitchName { get; set; }
            public bool UseDHCP { get; set; }
            /// <summary>
            /// StartIPAddress, DefaultGateway, SubnetMask and DnsServers are strings with no format
            /// check here. Whether they matter when UseDHCP is true is up to whatever code reads
            /// them.
            /// </summary>
            public string StartIPAddress { get; set; }
            public string DefaultGateway { get; set; }
            public string SubnetMask { get; set; }
            public string DnsServers { get; set; }
            public bool EnableVmq { get; set; }
            public bool DisableNetbios { get; set; }
            public bool MacAddressSpoofingEnabled { get; set; }
        }

        public class ProvisioningSettings
        {
            public int? PreheatedVMs { get; set; }
        }

        public class ImageSettings
        {
            public string Directory { get; set; }
            /// <summary>
            /// Unlike the other cloud settings, images sit inside ImageSettings together with a
            /// Directory. The list starts empty.
            /// </summary>
            public List<Image> List { get; set; } = new List<Image>();
        }

        public class Image
        {
            public bool IsDefault { get; set; }
            public string Name { get; set; }
            public string VhdPath { get; set; }
            public string OsType { get; set; }
        }
    }
}
