/*
 * Connection details for one worker VM: name, admin credentials, PowerShell and Remote Desktop
 * ports, and external and internal addresses.
 */
namespace Landedex.Models;

public class BuildJobWorkerConfigurationModel
{
    public string VmName { get; set; }
    
    public string AdminUsername { get; set; }

    public string AdminPassword { get; set; }

    public int PowerShellEndpointPort { get; set; }

    public int RemoteDesktopEndpointPort { get; set; }

    public string ExternalAddress { get; set; }

    public string ExternalIP { get; set; }

    public string InternalIP { get; set; }
}
