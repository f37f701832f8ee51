using Landedex.DataAccess.SQLite;
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Repositories
{
    /// <summary>
    /// Project storage with the project queries the providers share.
    /// </summary>
    public class ProjectRepository : ProjectRepositoryBase, IProjectRepository
    {
        public ProjectRepository(IDatabaseFactory databaseFactory)
            : base(databaseFactory)
        {
        }
    }
}
