/*
 * Plain settings bag for one worker virtual machine: its image, processor and memory sizing, disk
 * limit, Hyper-V options and network addressing. It holds no logic and checks nothing, so null
 * strings and zero or negative numbers are kept exactly as assigned.
 */
namespace Landedex.HostAgent.HyperV
{
    public class WorkerConfiguration
    {
        public bool Preheated { get; set; }

        public bool VmqEnabled { get; set; }

        public string ImagePath { get; set; }

        public string ImageDirectory { get; set; }

        public string ImageOsType { get; set; }

        public string WorkerDirectory { get; set; }

        public int RamMB { get; set; }

        public int CpuCount { get; set; }

        public bool NestedVirtualizationEnabled { get; set; }

        public bool MacAddressSpoofingEnabled { get; set; }

        public int MaxIOPS { get; set; }

        public int Generation { get; set; }

        public int MaxRamMB { get; set; }

        public int NetworkVlan { get; set; }

        public string NetworkSwitchName { get; set; }

        public string IpAddress { get; set; }

        public string SubnetMask { get; set; }

        public string DefaultGateway { get; set; }

        public string DnsServerPrimary { get; set; }

        public string DnsServerSecondary { get; set; }

        public bool DisableNetbios { get; set; }
    }
}
