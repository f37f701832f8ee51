/*
 * Reads deployments for a project or for an environment, taking a starting deployment id and a
 * record count.
 */
using Landedex.Entities;
using Landedex.Models;
using System.Collections.Generic;

namespace Landedex.Repositories
{
    public interface IDeploymentRepository : IRepositoryBase<Deployment>
    {
        IList<ProjectDeploymentModel> GetProjectDeployments(int projectId, int startDeploymentId, int recordsNumber);
        IList<EnvironmentDeploymentModel> GetEnvironmentDeployments(int deploymentEnvironmentId, int startDeploymentId, int recordsNumber);
    }
}
