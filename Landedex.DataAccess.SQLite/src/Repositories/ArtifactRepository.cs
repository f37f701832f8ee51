using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Landedex.DataAccess.SQLite;
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Repositories
{
    /// <summary>
    /// Artifact storage with the artifact queries the providers share.
    /// </summary>
    public class ArtifactRepository : ArtifactRepositoryBase, IArtifactRepository
    {
        public ArtifactRepository(IDatabaseFactory databaseFactory)
            : base(databaseFactory)
        {
        }

        /// <summary>
        /// SQLite keeps the dates as text with their offset, which EF Core does not compare;
        /// julianday reads them as instants.
        /// </summary>
        protected override IQueryable<Artifact> CreatedBefore(DateTimeOffset date)
        {
            return DataContext.Artifacts.FromSqlInterpolated($"SELECT * FROM \"Artifacts\" WHERE julianday(\"Created\") < julianday({date})");
        }
    }
}
