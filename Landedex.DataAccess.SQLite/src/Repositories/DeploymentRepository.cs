using Landedex.DataAccess.SQLite;
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Repositories
{
    /// <summary>
    /// Deployment storage with the deployment queries the providers share.
    /// </summary>
    public class DeploymentRepository : DeploymentRepositoryBase, IDeploymentRepository
    {
        public DeploymentRepository(IDatabaseFactory databaseFactory)
            : base(databaseFactory)
        {
        }
    }
}
