/*
 * Base repository for compilation messages, plus deleting all the messages of one job by job id.
 */
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Repositories
{
    public interface IBuildJobCompilationMessageRepository : IRepositoryBase<BuildJobCompilationMessage>
    {
        void DeleteJobCompilationMessages(string jobId);
    }
}
