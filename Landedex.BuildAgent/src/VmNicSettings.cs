/*
 * Plain property bag for a virtual machine network adapter: IP address, subnet mask, gateway, two
 * DNS servers and a NetBIOS switch.
 */
namespace Landedex.BuildAgent
{
    public class VmNicSettings
    {
        public string IpAddress { get; set; }
        public string SubnetMask { get; set; }
        public string DefaultGateway { get; set; }
        public string DnsServerPrimary { get; set; }
        public string DnsServerSecondary { get; set; }
        public bool DisableNetbios { get; set; }
    }
}
