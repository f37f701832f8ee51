// Part of the stand-in virtual machine services: what a requested build worker VM would carry.
using System.Collections.Concurrent;

namespace Landedex.Services
{
    public class VirtualMachineRecord
    {
        /// <summary>
        /// The VMs asked for and not yet deleted, keyed by "cloudId/vmName".
        /// </summary>
        public static readonly ConcurrentDictionary<string, VirtualMachineRecord> All = new ConcurrentDictionary<string, VirtualMachineRecord>();

        public int BuildCloudId { get; set; }
        public string Name { get; set; }
        public string WorkerId { get; set; }
        public string JobId { get; set; }
        public string Image { get; set; }
        public string OsType { get; set; }
        public string Size { get; set; }
        public string LandeDexUrl { get; set; }
    }
}
