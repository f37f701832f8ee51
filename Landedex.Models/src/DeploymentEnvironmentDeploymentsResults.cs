/*
 * Pairs one deployment environment with the list of its deployments.
 */
using System.Collections.Generic;

namespace Landedex.Models;

public class DeploymentEnvironmentDeploymentsResults
{
    public DeploymentEnvironmentModel Environment { get; set; }

    public IList<EnvironmentDeploymentModel> Deployments { get; set; }
}
