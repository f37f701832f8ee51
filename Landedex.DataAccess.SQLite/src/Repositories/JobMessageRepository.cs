/*
 * Deletes all messages recorded for one job through a single set-based delete on the shared data
 * context.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Landedex.DataAccess.SQLite;
using Landedex.Entities;

namespace Landedex.Repositories
{
    public class JobMessageRepository : RepositoryBase<JobMessage>, IJobMessageRepository
    {
        public JobMessageRepository(IDatabaseFactory databaseFactory)
            : base(databaseFactory)
        {
        }

        public void DeleteJobMessages(string jobId)
        {
            // ExecuteDelete issues one DELETE at once, bypassing the change tracker and
            // SaveChanges.
            DataContext.JobMessages.Where(m => m.JobId == jobId).ExecuteDelete();
        }
    }
}
