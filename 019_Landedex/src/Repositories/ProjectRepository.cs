using Landedex.DataAccess.SQLite;
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Repositories
{
    /// <summary>
    /// Project storage using only the shared base repository behaviour.
    /// </summary>
    public class ProjectRepository : RepositoryBase<Project>, IProjectRepository
    {
        public ProjectRepository(IDatabaseFactory databaseFactory)
            : base(databaseFactory)
        {
        }
    }
}
