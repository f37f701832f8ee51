/*
 * Minimal environment entry: identifier, name and provider.
 */
namespace Landedex.Models;

public class DeploymentEnvironmentLookupModel
{
    public int DeploymentEnvironmentId { get; set; }

    public string Name { get; set; }

    public string Provider { get; set; }
}
