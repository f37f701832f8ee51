/*
 * Turns one Hyper-V cloud's configuration into per-worker VM settings and resolves image VHD
 * paths. Configure stores the configuration and its Hyper-V section, then reapplies them to the
 * existing workers under the workers lock. CreateWorker runs the same ConfigureWorker step on each
 * new worker, and that step reads HyperVSettings and Configuration, so Configure has to run first.
 * A worker's list position decides whether it is preheated and which static address it gets.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Landedex.Models;

namespace Landedex.HostAgent.HyperV
{
    /// <summary>
    /// "HyperV" cloud: WorkersCapacity virtual machines on this Hyper-V host, the first
    /// PreheatedVMs of them (all when not set) created ahead of jobs.
    /// </summary>
    public class HyperVWorkerCloud : WorkerCloudBase<Worker>, IWorkerCloud
    {
        /// <summary>
        /// Set only by Configure. When the configuration has no Hyper-V section it falls back to a
        /// default-constructed object, so later reads need no null check.
        /// </summary>
        public BuildCloudHyperVSettings HyperVSettings { get; private set; }

        /// <summary>
        /// Also hands the new settings to the existing workers; a Ready worker whose VM differs
        /// from them is recreated.
        /// </summary>
        public void Configure(BuildCloudConfigurationModel config)
        {
            Configuration = config;
            HyperVSettings = GetCloudSettings<BuildCloudHyperVSettings>(config) ?? new BuildCloudHyperVSettings();

            // The loop index is the worker's identity for preheating and address offset, so the
            // list must not change while workers are reconfigured.
            lock (workers)
            {
                for (var i = 0; i < workers.Count; i++)
                {
                    ConfigureWorker(workers[i], i);
                }
            }
        }

        /// <summary>
        /// VHD of the named image, rooted in the images directory when relative; null when the
        /// cloud has no such image.
        /// </summary>
        public string GetImagePath(string imageName)
        {
            // Names match ignoring case; when names repeat, the first listed image wins.
            var image = FindImage(i => string.Equals(i.Name, imageName, StringComparison.OrdinalIgnoreCase));
            return image != null ? GetVhdPath(image) : null;
        }

        public string GetImageOsType(string imageName)
        {
            var image = FindImage(i => string.Equals(i.Name, imageName, StringComparison.OrdinalIgnoreCase));
            return image != null ? image.OsType : null;
        }

        public string GetDefaultImagePath()
        {
            var image = FindImage(i => i.IsDefault);
            return image != null ? GetVhdPath(image) : null;
        }

        public string GetDefaultImageOsType()
        {
            var image = FindImage(i => i.IsDefault);
            return image != null ? image.OsType : null;
        }

        private BuildCloudHyperVSettings.Image FindImage(Func<BuildCloudHyperVSettings.Image, bool> predicate)
        {
            // With no Images section every lookup returns null instead of failing.
            return HyperVSettings.Images != null ? HyperVSettings.Images.List.FirstOrDefault(predicate) : null;
        }

        private string GetVhdPath(BuildCloudHyperVSettings.Image image)
        {
            // A relative path joins the images directory: "win.vhdx" with directory "D:\Images"
            // gives "D:\Images\win.vhdx". A rooted path is returned unchanged.
            return Path.IsPathRooted(image.VhdPath) ? image.VhdPath : Path.Combine(HyperVSettings.Images.Directory, image.VhdPath);
        }

        protected override Worker CreateWorker(int index)
        {
            var worker = new Worker(this, GetWorkerName(Configuration, index));
            ConfigureWorker(worker, index);
            return worker;
        }

        /// <summary>
        /// Worker number i gets the i-th address from StartIPAddress unless DHCP is used; DnsServers
        /// lists the primary and secondary server.
        /// </summary>
        private void ConfigureWorker(Worker worker, int index)
        {
            // Missing sections are replaced by default objects so their property defaults apply;
            // PreheatedVMs stays null when Provisioning is absent.
            var vm = HyperVSettings.VmConfiguration ?? new BuildCloudHyperVSettings.VmConfigurationSettings();
            var networking = HyperVSettings.Networking ?? new BuildCloudHyperVSettings.NetworkingSettings();
            var preheatedVMs = HyperVSettings.Provisioning != null ? HyperVSettings.Provisioning.PreheatedVMs : null;
            var config = worker.Configuration;

            // With WorkersCapacity 5 and PreheatedVMs 2, indexes 0 and 1 are preheated. With
            // PreheatedVMs unset the bound is 5, so all five are preheated.
            config.Preheated = index < (preheatedVMs ?? Configuration.WorkersCapacity);
            config.Generation = vm.Generation;
            config.CpuCount = vm.CpuCores;
            config.RamMB = vm.RamMB;
            config.MaxRamMB = vm.MaxRamMB ?? 0;
            config.NestedVirtualizationEnabled = vm.NestedVirtualizationEnabled;
            // A null VM directory leaves just the worker name, a relative path.
            config.WorkerDirectory = Path.Combine(vm.Directory ?? "", worker.Name);
            config.ImageDirectory = HyperVSettings.Images != null ? HyperVSettings.Images.Directory : null;
            config.ImagePath = GetDefaultImagePath();
            config.ImageOsType = GetDefaultImageOsType();
            config.NetworkSwitchName = networking.VirtualSwitchName;
            config.NetworkVlan = networking.VlanNumber ?? 0;
            config.VmqEnabled = networking.EnableVmq;
            config.DisableNetbios = networking.DisableNetbios;
            config.MacAddressSpoofingEnabled = networking.MacAddressSpoofingEnabled;

            // Static settings are written only here; with DHCP on or no start address, the
            // address, mask, gateway and DNS fields are not assigned.
            if (!networking.UseDHCP && !string.IsNullOrEmpty(networking.StartIPAddress))
            {
                var address = IPAddress.Parse(networking.StartIPAddress).GetAddressBytes();
                var number = ((uint)address[0] << 24 | (uint)address[1] << 16 | (uint)address[2] << 8 | address[3]) + (uint)index;
                var dnsServers = (networking.DnsServers ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);

                config.IpAddress = new IPAddress(new[] { (byte)(number >> 24), (byte)(number >> 16), (byte)(number >> 8), (byte)number }).ToString();
                config.SubnetMask = networking.SubnetMask;
                config.DefaultGateway = networking.DefaultGateway;
                // Null when fewer servers are listed; any beyond the second are not used.
                config.DnsServerPrimary = dnsServers.FirstOrDefault();
                config.DnsServerSecondary = dnsServers.Skip(1).FirstOrDefault();
            }
        }
    }
}
