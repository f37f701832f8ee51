/*
 * Creates, deletes and tunes Hyper-V virtual machines and exchanges key-value pairs with their
 * guests by building PowerShell scripts as text. Each script runs through RunPowerShell, which
 * puts a stop-on-error preference in front of it. A failing cmdlet therefore makes powershell exit
 * non-zero, and ExternalProgram throws. Every string value is spliced in through Quote. The VM
 * methods return the run's task, while the key-value methods block on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.HostAgent
{
    /// <summary>
    /// Drives Hyper-V through Windows PowerShell (the Hyper-V module and the root\virtualization\v2
    /// WMI classes); needs a Hyper-V host.
    /// </summary>
    public static class HyperVUtility
    {
        /// <summary>
        /// {0} receives an already-quoted VM name, and doubled braces come out of string.Format as
        /// single braces. The @() wrapping turns a missing list into an empty array, and empty
        /// items are skipped. Each remaining item is XML whose Name and Data values are printed as
        /// one name=data line.
        /// </summary>
        private const string KvpItemsScript = @"
$vm = Get-CimInstance -Namespace root\virtualization\v2 -ClassName Msvm_ComputerSystem | Where-Object ElementName -eq {0}
$kvp = Get-CimAssociatedInstance -InputObject $vm -ResultClassName Msvm_KvpExchangeComponent
foreach ($item in @($kvp.GuestIntrinsicExchangeItems) + @($kvp.GuestExchangeItems)) {{
    if (!$item) {{ continue }}
    $x = [xml]$item
    $x.SelectSingleNode(""/INSTANCE/PROPERTY[@NAME='Name']/VALUE"").InnerText + '=' + $x.SelectSingleNode(""/INSTANCE/PROPERTY[@NAME='Data']/VALUE"").InnerText
}}";

        /// <summary>
        /// Creates the VM on a differencing disk of the image in workerDirectory, sets its processor,
        /// memory, network and disk limits (a zero VLAN, IOPS or maximum RAM leaves it unset) and starts it.
        /// </summary>
        public static Task CreateVirtualMachine(string name, int generation, int ramMB, int cpuCount, bool nestedVirtualizationEnabled,
            string imagePath, int guestKvpMemoryMB, bool vmqEnabled, int networkVlan, string networkSwitchName,
            bool macAddressSpoofingEnabled, string workerDirectory, int maxIOPS, int maxRamMB, CancellationToken cancellationToken)
        {
            var script = new StringBuilder();
            script.AppendFormat("New-Item -ItemType Directory -Force -Path {0} | Out-Null\n", Quote(workerDirectory));
            // The differencing disk is named after the VM, so worker "w1" gets w1.vhdx in
            // workerDirectory. Each VM writes its own changes there, and the parent image is only
            // read.
            script.AppendFormat("$vhd = Join-Path {0} {1}\n", Quote(workerDirectory), Quote(name + ".vhdx"));
            script.AppendFormat("New-VHD -Path $vhd -ParentPath {0} -Differencing | Out-Null\n", Quote(imagePath));
            // The MB suffix lets PowerShell convert to bytes, so ramMB 4096 becomes 4096MB.
            // -SwitchName is left out when no switch is named.
            script.AppendFormat("$vm = New-VM -Name {0} -Generation {1} -MemoryStartupBytes {2}MB -VHDPath $vhd -Path {3}{4}\n",
                Quote(name), generation, ramMB, Quote(workerDirectory),
                string.IsNullOrEmpty(networkSwitchName) ? "" : " -SwitchName " + Quote(networkSwitchName));
            // A C# bool formats as True or False, so the $ prefix yields the PowerShell constants
            // $True or $False.
            script.AppendFormat("Set-VMProcessor -VM $vm -Count {0} -ExposeVirtualizationExtensions ${1}\n", cpuCount, nestedVirtualizationEnabled);
            if (maxRamMB > 0)
            {
                // Dynamic memory is enabled only with a positive cap, and startup memory stays at
                // ramMB.
                script.AppendFormat("Set-VMMemory -VM $vm -DynamicMemoryEnabled $true -MaximumBytes {0}MB\n", maxRamMB);
            }
            script.AppendFormat("Set-VMNetworkAdapter -VM $vm -VmqWeight {0} -MacAddressSpoofing {1}\n", vmqEnabled ? 100 : 0, macAddressSpoofingEnabled ? "On" : "Off");
            if (networkVlan > 0)
            {
                script.AppendFormat("Set-VMNetworkAdapterVlan -VM $vm -Access -VlanId {0}\n", networkVlan);
            }
            if (maxIOPS > 0)
            {
                script.AppendFormat("Get-VMHardDiskDrive -VM $vm | Set-VMHardDiskDrive -MaximumIOPS {0}\n", maxIOPS);
            }
            // The exchange service is enabled before the VM starts, so guest reports and
            // AddKVPItems have a channel.
            script.Append("Enable-VMIntegrationService -VM $vm -Name 'Key-Value Pair Exchange'\nStart-VM -VM $vm\n");

            return RunPowerShell(script.ToString(), cancellationToken);
        }

        /// <summary>
        /// Turns the VM off and removes it; a VM that does not exist is no error. Its disk stays in
        /// the worker directory.
        /// </summary>
        public static Task DeleteVirtualMachine(string name, CancellationToken cancellationToken)
        {
            // The doubled braces come out as the script's braces, and -TurnOff stops the VM
            // without a guest shutdown.
            return RunPowerShell(string.Format("$vm = Get-VM -Name {0} -ErrorAction SilentlyContinue\nif ($vm) {{ Stop-VM -VM $vm -TurnOff -Force; Remove-VM -VM $vm -Force }}\n", Quote(name)), cancellationToken);
        }

        public static Task UpdateVirtualMachineIOPS(string name, int maxIOPS, CancellationToken cancellationToken)
        {
            return RunPowerShell(string.Format("Get-VMHardDiskDrive -VMName {0} | Set-VMHardDiskDrive -MaximumIOPS {1}\n", Quote(name), maxIOPS), cancellationToken);
        }

        /// <summary>
        /// The key-value pairs the guest reports: its intrinsic items (OSName ...) and the items its
        /// scripts add (WorkerStarted ...).
        /// </summary>
        public static Dictionary<string, string> GetVMAddedKVPItems(string name)
        {
            // Blocks on the run. The output holds one name=data line per item.
            var output = RunPowerShell(string.Format(KvpItemsScript, Quote(name)), CancellationToken.None).GetAwaiter().GetResult();

            var items = new Dictionary<string, string>();
            foreach (var line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Where(l => l.Contains('=')))
            {
                // Splits at the first '=', so "Key=a=b" gives key "Key" and value "a=b". If a name
                // repeats, the last value is kept.
                var separator = line.IndexOf('=');
                items[line.Substring(0, separator)] = line.Substring(separator + 1);
            }

            return items;
        }

        /// <summary>
        /// Linux guests report through the same exchange component (the hv_kvp daemon's pools).
        /// </summary>
        public static Dictionary<string, string> GetLinuxVMAddedKVPItems(string name)
        {
            return GetVMAddedKVPItems(name);
        }

        /// <summary>
        /// Sends the items from the host to the guest.
        /// </summary>
        public static void AddKVPItems(string name, Dictionary<string, string> items)
        {
            var script = new StringBuilder();
            script.Append("$vmms = Get-WmiObject -Namespace root\\virtualization\\v2 -Class Msvm_VirtualSystemManagementService\n");
            script.AppendFormat("$vm = Get-WmiObject -Namespace root\\virtualization\\v2 -Class Msvm_ComputerSystem | Where-Object ElementName -eq {0}\n", Quote(name));
            script.Append("$items = @()\n");
            foreach (var item in items)
            {
                // Each item is turned into instance text, which is the form passed to AddKvpItems.
                script.AppendFormat("$i = ([WMIClass]'\\\\.\\root\\virtualization\\v2:Msvm_KvpExchangeDataItem').CreateInstance(); $i.Name = {0}; $i.Data = {1}; $i.Source = 0; $items += $i.PSBase.GetText(1)\n",
                    Quote(item.Key), Quote(item.Value));
            }
            // A return value other than 0 or 4096 throws, and the script ends in an error.
            script.Append("$r = $vmms.AddKvpItems($vm, $items)\nif ($r.ReturnValue -ne 0 -and $r.ReturnValue -ne 4096) { throw ('AddKvpItems failed: ' + $r.ReturnValue) }\n");

            RunPowerShell(script.ToString(), CancellationToken.None).GetAwaiter().GetResult();
        }

        private static Task<string> RunPowerShell(string script, CancellationToken cancellationToken)
        {
            // -EncodedCommand takes Base64 of UTF-16LE text, so the multi-line script needs no
            // command-line quoting.
            var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes("$ErrorActionPreference = 'Stop'\n" + script));
            return ExternalProgram.Run("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded, cancellationToken);
        }

        private static string Quote(string value)
        {
            // Single-quoted PowerShell strings do not expand variables, and a quote inside is
            // escaped by doubling it: it's becomes 'it''s', and null becomes ''.
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }
    }
}
