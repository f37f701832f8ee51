/*
 * Base repository for job tests, plus deleting the tests of one job by job id.
 */
using Landedex.Entities;

namespace Landedex.Repositories
{
    public interface IBuildJobTestRepository : IRepositoryBase<BuildJobTest>
    {
        void DeleteJobTests(string jobId);
    }
}
