/*
 * Wraps a single deployment environment as a result.
 */
namespace Landedex.Models;

public class DeploymentEnvironmentSettingsResults
{
    public DeploymentEnvironmentModel Environment { get; set; }
}
