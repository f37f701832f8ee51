// Stand-in for Azure virtual machines: Azure's management API cannot be reached here. It records the
// VMs it is asked for (VirtualMachineRecord.All) with what each would carry, and traces each call;
// no machine is started.
using System.Diagnostics;
using Landedex.Models;

namespace Landedex.Services
{
    public class AzureVirtualMachinesService : IAzureVirtualMachinesService
    {
        private ISystemSettingsService systemSettings;
        private int buildCloudId;
        private BuildCloudAzureSettings azureSettings;

        public AzureVirtualMachinesService(ISystemSettingsService systemSettings)
        {
            this.systemSettings = systemSettings;
        }

        public void Configure(int buildCloudId, BuildCloudAzureSettings azureSettings)
        {
            this.buildCloudId = buildCloudId;
            this.azureSettings = azureSettings;
        }

        public Task CreateVirtualMachine(string vmName, string workerId, string jobId, string imageName, string osType, string customVmSize, CancellationToken cancellationToken)
        {
            var image = azureSettings.Images.First(i => i.Name.Equals(imageName, StringComparison.OrdinalIgnoreCase));
            var vm = new VirtualMachineRecord
            {
                BuildCloudId = buildCloudId, Name = vmName, WorkerId = workerId, JobId = jobId, Image = image.VhdPathOrImage, OsType = osType,
                Size = customVmSize ?? azureSettings.VmConfiguration?.VmSize,
                LandeDexUrl = systemSettings.GetGeneralSettings().ApplicationUrl
            };
            VirtualMachineRecord.All[buildCloudId + "/" + vmName] = vm;
            Trace.TraceInformation("AzureVirtualMachinesService.CreateVirtualMachine [{0}]: vmName={1}, workerId={2}, jobId={3}, image={4}, osType={5}, size={6}, url={7}",
                buildCloudId, vmName, workerId, jobId, vm.Image, osType, vm.Size, vm.LandeDexUrl);
            return Task.CompletedTask;
        }

        public Task DeleteVirtualMachine(string vmName, string jobId, int attempt, int interval)
        {
            var found = VirtualMachineRecord.All.TryRemove(buildCloudId + "/" + vmName, out _);
            Trace.TraceInformation("AzureVirtualMachinesService.DeleteVirtualMachine [{0}]: vmName={1}, jobId={2}, attempt={3}, interval={4}, found={5}",
                buildCloudId, vmName, jobId, attempt, interval, found);
            return Task.CompletedTask;
        }
    }
}
