/*
 * JobConfiguration repository that adds a per-account lookup returning AccountQueueJob items.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Landedex.Entities;

namespace Landedex.Repositories
{
    public interface IJobConfigurationRepository : IRepositoryBase<JobConfiguration>
    {
        List<AccountQueueJob> GetAccountJobs(int accountId);
    }
}
