/*
 * Clears all test records of one build job with a single set-based delete on the shared data
 * context.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Landedex.DataAccess.SQLite;
using Landedex.Entities;

namespace Landedex.Repositories
{
    public class BuildJobTestRepository : RepositoryBase<BuildJobTest>, IBuildJobTestRepository
    {
        public BuildJobTestRepository(IDatabaseFactory databaseFactory)
            : base(databaseFactory)
        {
        }

        public void DeleteJobTests(string jobId)
        {
            // Runs immediately as one DELETE, without SaveChanges; a job with no tests deletes
            // zero rows.
            DataContext.BuildJobTests.Where(t => t.BuildJobId == jobId).ExecuteDelete();
        }
    }
}
