/*
 * Removes every compilation message stored for one build job through a single set-based delete on
 * the shared data context.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Landedex.DataAccess.SQLite;
using Landedex.Entities;

namespace Landedex.Repositories
{
    public class BuildJobCompilationMessageRepository : RepositoryBase<BuildJobCompilationMessage>, IBuildJobCompilationMessageRepository
    {
        public BuildJobCompilationMessageRepository(IDatabaseFactory databaseFactory)
            : base(databaseFactory)
        {
        }

        public void DeleteJobCompilationMessages(string jobId)
        {
            // ExecuteDelete sends one DELETE statement at once, with no SaveChanges needed;
            // messages already loaded in the context stay tracked.
            DataContext.BuildJobCompilationMessages.Where(m => m.BuildJobId == jobId).ExecuteDelete();
        }
    }
}
