/*
 * Deletes a named virtual machine, and the caller passes the current attempt number.
 */
namespace Landedex.Services;

public interface IGceBuildCloudService
{
    Task DeleteVirtualMachine(string vmName, int attempt);
}
