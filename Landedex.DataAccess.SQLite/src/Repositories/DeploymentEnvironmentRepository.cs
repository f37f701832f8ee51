using Landedex.DataAccess.SQLite;
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Repositories
{
    /// <summary>
    /// Stores deployment environments, with the environment queries the providers share.
    /// </summary>
    public class DeploymentEnvironmentRepository : DeploymentEnvironmentRepositoryBase, IDeploymentEnvironmentRepository
    {
        public DeploymentEnvironmentRepository(IDatabaseFactory databaseFactory)
            : base(databaseFactory)
        {
        }
    }
}
