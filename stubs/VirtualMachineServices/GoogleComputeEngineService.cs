// Stand-in for Google Compute Engine virtual machines: Google's API cannot be reached here. It
// records the VMs it is asked for (VirtualMachineRecord.All) with what each would carry, and traces
// each call; no machine is started.
using System.Diagnostics;
using Landedex.Models;

namespace Landedex.Services
{
    public class GoogleComputeEngineService : IGoogleComputeEngineService
    {
        private ISystemSettingsService systemSettings;
        private int buildCloudId;
        private BuildCloudGceSettings gceSettings;

        public GoogleComputeEngineService(ISystemSettingsService systemSettings)
        {
            this.systemSettings = systemSettings;
        }

        public void Configure(int buildCloudId, BuildCloudGceSettings gceSettings)
        {
            this.buildCloudId = buildCloudId;
            this.gceSettings = gceSettings;
        }

        public Task CreateVirtualMachine(string vmName, string workerId, string imageName, string customVmSize, CancellationToken cancellationToken)
        {
            var image = gceSettings.Images.First(i => i.Name.Equals(imageName, StringComparison.OrdinalIgnoreCase));
            var vm = new VirtualMachineRecord
            {
                BuildCloudId = buildCloudId, Name = vmName, WorkerId = workerId, Image = image.SnapshotOrImage,
                Size = customVmSize ?? gceSettings.VmConfiguration?.SizeName,
                LandeDexUrl = systemSettings.GetGeneralSettings().ApplicationUrl
            };
            VirtualMachineRecord.All[buildCloudId + "/" + vmName] = vm;
            Trace.TraceInformation("GoogleComputeEngineService.CreateVirtualMachine [{0}]: vmName={1}, workerId={2}, image={3}, size={4}, url={5}",
                buildCloudId, vmName, workerId, vm.Image, vm.Size, vm.LandeDexUrl);
            return Task.CompletedTask;
        }

        public Task DeleteVirtualMachine(string vmName, int attempt)
        {
            var found = VirtualMachineRecord.All.TryRemove(buildCloudId + "/" + vmName, out _);
            Trace.TraceInformation("GoogleComputeEngineService.DeleteVirtualMachine [{0}]: vmName={1}, attempt={2}, found={3}", buildCloudId, vmName, attempt, found);
            return Task.CompletedTask;
        }
    }
}
