/*
 * One project listed under an environment, flagged as selected or not.
 */
namespace Landedex.Models;

public class DeploymentEnvironmentProjectModel
{
    public int ProjectId { get; set; }

    public string Name { get; set; }

    public bool IsSelected { get; set; }
}
