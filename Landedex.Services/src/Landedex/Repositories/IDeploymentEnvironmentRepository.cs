/*
 * Lists the deployment environments of an account as seen by a role. They come back whole, or
 * paged with name and tag filters, and denyAll is passed to both.
 */
using Landedex.Entities;
using Landedex.Models;
using System.Collections.Generic;

namespace Landedex.Repositories
{
    public interface IDeploymentEnvironmentRepository : IRepositoryBase<DeploymentEnvironment>
    {
        IList<DeploymentEnvironmentModel> GetEnvironments(int accountId, int roleId, bool denyAll);
        EnvironmentsPagedResults GetEnvironmentsPaged(int accountId, int roleId, bool denyAll, int pageOffset, int pageSize, string filterByName, string filterByTag);
    }
}
