/*
 * Base repository for job messages, plus deleting the messages of one job by job id.
 */
using Landedex.Entities;
using Landedex.Models;

namespace Landedex.Repositories
{
    public interface IJobMessageRepository : IRepositoryBase<JobMessage>
    {
        void DeleteJobMessages(string jobId);
    }
}
