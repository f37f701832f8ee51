using Landedex.DataAccess.SQLite;
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Repositories
{
    /// <summary>
    /// Stores deployment environments and has no queries beyond the base repository.
    /// </summary>
    public class DeploymentEnvironmentRepository : RepositoryBase<DeploymentEnvironment>, IDeploymentEnvironmentRepository
    {
        public DeploymentEnvironmentRepository(IDatabaseFactory databaseFactory)
            : base(databaseFactory)
        {
        }
    }
}
