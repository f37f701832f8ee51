using Landedex.DataAccess.SQLite;
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Repositories
{
    /// <summary>
    /// Artifact storage using only the shared base repository behaviour.
    /// </summary>
    public class ArtifactRepository : RepositoryBase<Artifact>, IArtifactRepository
    {
        public ArtifactRepository(IDatabaseFactory databaseFactory)
            : base(databaseFactory)
        {
        }
    }
}
