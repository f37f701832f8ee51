/*
 * Declares one unit of scheduled work, run asynchronously with its schedule and run IDs, a
 * parameter dictionary and a cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public interface IScheduleJob
    {
        Task Run(int scheduleId, int runId, IDictionary<string, object> parameters, CancellationToken cancellationToken);
    }
}
