using Landedex.DataAccess.SQLite;
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Repositories
{
    /// <summary>
    /// Deployment storage using only the shared base repository behaviour.
    /// </summary>
    public class DeploymentRepository : RepositoryBase<Deployment>, IDeploymentRepository
    {
        public DeploymentRepository(IDatabaseFactory databaseFactory)
            : base(databaseFactory)
        {
        }
    }
}
